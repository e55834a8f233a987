INSERT INTO script_log VALUES ('upgrade 3.4.1');
