-- Test data: creation script of version 3.4.0 in the naming 041 reads; script_log records which scripts ran.
CREATE TABLE jalderen_version (MAJOR INT NOT NULL PRIMARY KEY, MINOR INT, BUILD INT, REVISION INT, VERSION_NAME TEXT);
INSERT INTO jalderen_version VALUES (3, 4, 0, 0, '3.4.0.0');
CREATE TABLE script_log (NAME VARCHAR(50));
INSERT INTO script_log VALUES ('create 3.4.0');
