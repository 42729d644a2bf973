-- Stand-in for the product's backend (not in this repository): the database schema the
-- clients' SQL implies (the tables and columns their queries name), plus two tables of the stand-in's own
-- (completed_testers, emotion_posts) that record what the clients post to it.
CREATE TABLE IF NOT EXISTS tester (
  username VARCHAR(100) NOT NULL PRIMARY KEY,
  password VARCHAR(128) NOT NULL,
  salt VARCHAR(64) NOT NULL,
  archived TINYINT NOT NULL DEFAULT 0,
  aux_panel_id INT NOT NULL DEFAULT 0,
  panel_link VARCHAR(255) NOT NULL DEFAULT '',
  speedster_link VARCHAR(255) NOT NULL DEFAULT '',
  survey_args VARCHAR(255) NOT NULL DEFAULT '',
  tester_browser VARCHAR(64) NULL,
  insight_code VARCHAR(64) NOT NULL DEFAULT '',
  app_language VARCHAR(16) NOT NULL DEFAULT 'default',
  aux_user_type_id INT NOT NULL DEFAULT 0,
  total_tests_done INT NOT NULL DEFAULT 0,
  pt_login_failed_count INT NOT NULL DEFAULT 0,
  pt_last_login DATETIME NULL,
  ftp_user VARCHAR(255) NULL,
  ftp_pass TEXT NULL,
  ftp_key TEXT NULL,
  ftp_salt TEXT NULL
);

CREATE TABLE IF NOT EXISTS test (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  archived TINYINT NOT NULL DEFAULT 0,
  aux_test_type_id INT NOT NULL DEFAULT 0,
  duration VARCHAR(32) NOT NULL DEFAULT '',
  test_path VARCHAR(255) NOT NULL DEFAULT '',
  version VARCHAR(32) NOT NULL DEFAULT '',
  description VARCHAR(1000) NOT NULL DEFAULT '',
  use_web_emoviewer TINYINT NOT NULL DEFAULT 0,
  send_screen_video TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tester_has_test (
  tester_username VARCHAR(100) NOT NULL,
  test_id INT NOT NULL,
  aux_test_status_id INT NOT NULL DEFAULT 0,
  deadline DATETIME NOT NULL,
  attempt_count INT NOT NULL DEFAULT 0,
  current_task VARCHAR(255) NOT NULL DEFAULT '',
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  results_path VARCHAR(255) NOT NULL DEFAULT '',
  speedster TINYINT NOT NULL DEFAULT 0,
  credit_count INT NOT NULL DEFAULT 0,
  group_id INT NULL,
  PRIMARY KEY (tester_username, test_id)
);

CREATE TABLE IF NOT EXISTS aux_test_type (id INT NOT NULL PRIMARY KEY, type VARCHAR(32) NOT NULL);
CREATE TABLE IF NOT EXISTS aux_test_status (id INT NOT NULL PRIMARY KEY, name VARCHAR(64) NOT NULL);

CREATE TABLE IF NOT EXISTS stimuli (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL DEFAULT '',
  src_path VARCHAR(255) NOT NULL DEFAULT '',
  url VARCHAR(2048) NOT NULL DEFAULT '',
  freebrowsing_generated TINYINT NOT NULL DEFAULT 0,
  aux_stimuli_type_id INT NOT NULL DEFAULT 0,
  aux_stimuli_status_id INT NOT NULL DEFAULT 0,
  archived TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS test_has_stimuli (test_id INT NOT NULL, stimuli_id INT NOT NULL, task_name VARCHAR(255) NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS tester_has_stimuli (
  tester_username VARCHAR(100) NOT NULL,
  stimuli_id INT NOT NULL,
  aux_stimuli_usability_id INT NOT NULL DEFAULT 0,
  stimuli_results_path VARCHAR(255) NOT NULL DEFAULT '',
  stimuli_corrected_results_path VARCHAR(255) NOT NULL DEFAULT '',
  ordinal_no INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS `group` (id INT NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS group_has_stimuli (group_id INT NOT NULL, stimuli_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS group_has_task (group_id INT NOT NULL, task_name VARCHAR(255) NOT NULL);

-- The stand-in's own records: track/completed_testers.php and the emotion endpoints.
CREATE TABLE IF NOT EXISTS completed_testers (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  tester_id VARCHAR(100) NOT NULL,
  test_id INT NOT NULL,
  test_completed INT NOT NULL,
  received DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS emotion_posts (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  endpoint VARCHAR(64) NOT NULL,
  user_id VARCHAR(100) NOT NULL,
  test_name VARCHAR(100) NOT NULL,
  stimuli_name VARCHAR(255) NOT NULL,
  stimuli_viewed VARCHAR(8) NOT NULL,
  video_url_full_path VARCHAR(1000) NOT NULL,
  server VARCHAR(16) NOT NULL,
  received DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
