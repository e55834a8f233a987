-- Upgrade step of the BravaTia server database for MySQL/MariaDB (db_type=MySql) to version 3.4.1, in the form the
-- DB upgrade tool (041 AllDBUpgrade) runs: scripts/MySql/<x>_<y>_<from>_<to>.m_upgrade.sql; 041 writes
-- JALDEREN_VERSION after it. 041 needs at least one upgrade script beside the creation script, also when it creates a
-- new database (it then runs none whose version is not above the one just created).
-- It makes sure a database of an earlier version has the indexes the 3.4.1 server's MySQL hint interceptors name
-- (DAL/Interceptions). Each statement is idempotent (MariaDB's IF NOT EXISTS), so it is harmless on a database the
-- 3.4.1 creation script made.

CREATE INDEX IF NOT EXISTS idx_used_lic_HS_2 ON jalderen_used_licenses_hs (START_TIME_UTC, LICENSE_ID, USER_ID);
CREATE INDEX IF NOT EXISTS idx_la_groupby_hostname ON jalderen_used_licenses_hs (HOSTNAME(100), START_TIME_UTC);
