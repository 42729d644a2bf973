-- Stand-in for the product's backend (not in this repository): a small seed. One tester
-- (tester1 / password "tester1pass"), one test assigned to them (status 0, deadline a year
-- ahead) whose package is the zip start.sh builds from stubs/server/package/.
-- Loading it again resets these rows to this state.
INSERT IGNORE INTO aux_test_type (id, type) VALUES (0, 'mixed'), (1, 'watch'), (2, 'click');
INSERT IGNORE INTO aux_test_status (id, name) VALUES (0, 'new'), (1, 'downloaded'), (2, 'ready to upload'), (3, 'done');

REPLACE INTO tester (username, password, salt, insight_code, aux_user_type_id, panel_link, speedster_link)
VALUES ('tester1', UPPER(SHA2(CONCAT('tester1pass', 'x7Qp2'), 512)), 'x7Qp2', 'INS-0001', 0, 'http://127.0.0.1:8765/www/panel.html',
        'http://127.0.0.1:8765/www/panel.html?speedster=1');

REPLACE INTO test (id, name, aux_test_type_id, duration, test_path, version, description, use_web_emoviewer, send_screen_video)
VALUES (1, 'demo', 0, '5 min', 'packages/test_package.zip', '1.0', 'Demo test of the stand-in', 1, 1);

REPLACE INTO tester_has_test (tester_username, test_id, aux_test_status_id, deadline, attempt_count, current_task)
VALUES ('tester1', 1, 0, DATE_ADD(NOW(), INTERVAL 1 YEAR), 0, '');

-- The test's stimuli: the screens of the package with their id and output, and the tester's rows
-- for them (their results paths and order are set when a run is finished).
REPLACE INTO stimuli (id, name, src_path)
VALUES (11, 'watch1', 'stimuli/watch1.jpg'), (12, 'watch2', 'stimuli/watch2.jpg'), (21, 'click1', 'clickImages/click1.jpg'),
       (22, 'click2', 'clickImages/click2.jpg'), (31, 'video1', 'stimuli/video1.mp4'), (41, 'shop', '');
DELETE FROM test_has_stimuli WHERE test_id = 1 AND stimuli_id IN (11, 12, 21, 22, 31, 41);
INSERT INTO test_has_stimuli (test_id, stimuli_id, task_name)
VALUES (1, 11, 'watch'), (1, 12, 'watch'), (1, 21, 'click'), (1, 22, 'click'), (1, 31, 'video'), (1, 41, 'web');
DELETE FROM tester_has_stimuli WHERE tester_username = 'tester1';
INSERT INTO tester_has_stimuli (tester_username, stimuli_id)
VALUES ('tester1', 11), ('tester1', 12), ('tester1', 21), ('tester1', 22), ('tester1', 31), ('tester1', 41);

-- A second tester (tester2 / "tester2pass") with the same test, in group 1: only the watch task
-- (id 10) and its second screen (stimulus 12) run for them; info and calibration always do.
REPLACE INTO tester (username, password, salt, insight_code, aux_user_type_id)
VALUES ('tester2', UPPER(SHA2(CONCAT('tester2pass', 'k3Vb9'), 512)), 'k3Vb9', 'INS-0002', 0);
REPLACE INTO `group` (id) VALUES (1);
DELETE FROM group_has_task WHERE group_id = 1;
INSERT INTO group_has_task (group_id, task_name) VALUES (1, '10');
DELETE FROM group_has_stimuli WHERE group_id = 1;
INSERT INTO group_has_stimuli (group_id, stimuli_id) VALUES (1, 12);
REPLACE INTO tester_has_test (tester_username, test_id, aux_test_status_id, deadline, attempt_count, current_task, group_id)
VALUES ('tester2', 1, 0, DATE_ADD(NOW(), INTERVAL 1 YEAR), 0, '', 1);
