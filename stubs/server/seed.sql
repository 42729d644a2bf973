-- Stand-in for the product's backend (not in this repository): a small seed. One tester
-- (tester1 / password "tester1pass"), one test assigned to them (status 0, deadline a year
-- ahead) whose package is the zip start.sh builds from stubs/server/package/.
-- Loading it again resets these rows to this state.
INSERT IGNORE INTO aux_test_type (id, type) VALUES (0, 'mixed'), (1, 'watch'), (2, 'click');
INSERT IGNORE INTO aux_test_status (id, name) VALUES (0, 'new'), (1, 'downloaded'), (2, 'ready to upload'), (3, 'done');

REPLACE INTO tester (username, password, salt, insight_code, aux_user_type_id)
VALUES ('tester1', UPPER(SHA2(CONCAT('tester1pass', 'x7Qp2'), 512)), 'x7Qp2', 'INS-0001', 0);

REPLACE INTO test (id, name, aux_test_type_id, duration, test_path, version, description, use_web_emoviewer, send_screen_video)
VALUES (1, 'demo', 0, '5 min', 'packages/test_package.zip', '1.0', 'Demo test of the stand-in', 1, 1);

REPLACE INTO tester_has_test (tester_username, test_id, aux_test_status_id, deadline, attempt_count, current_task)
VALUES ('tester1', 1, 0, DATE_ADD(NOW(), INTERVAL 1 YEAR), 0, '');
