INSERT INTO script_log VALUES ('upgrade 3.4.2 first');
INSERT INTO no_such_table VALUES (1);
INSERT INTO script_log VALUES ('upgrade 3.4.2 after');
