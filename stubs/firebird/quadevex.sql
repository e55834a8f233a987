/* Database of the legacy QuadeVex.BravaTia server: the tables and generators that
   037 src/QuadeVex/BravaTia/Server (Data/FirebirdDataAccess callers) reads and writes. */
create table JALDEREN_LICENSE_INVENTORY (ID integer not null primary key, VENDOR varchar(100), SERVER varchar(100),
  PORT integer, NAME varchar(100), QUANTITY integer, DATE_FROM timestamp, DATE_TO timestamp, UPDATE_FLAG char(1) default '1');
create table JALDEREN_USED_LICENSES (ID integer not null primary key, LICENSE_ID integer, USER_NAME varchar(100),
  HOSTNAME varchar(100), PSWD varchar(100), HANDLE integer, START_TIME timestamp, UPDATE_FLAG char(1) default '1');
create table JALDEREN_USED_LICENSES_HS (LICENSE_ID integer, HOSTNAME varchar(100), USER_NAME varchar(100),
  START_TIME timestamp, END_TIME timestamp default current_timestamp);
create table JALDEREN_STATISTICS_DAYS (LICENSE_SERVER varchar(100), LICENSE_NAME varchar(100), START_DATE date, LICENSE_LEVEL integer);
create table JALDEREN_STATISTICS_WEEKS (LICENSE_SERVER varchar(100), LICENSE_NAME varchar(100), START_DATE date, LICENSE_LEVEL integer);
create table JALDEREN_STATISTICS_MONTHS (LICENSE_SERVER varchar(100), LICENSE_NAME varchar(100), START_DATE date, LICENSE_LEVEL integer);
create table JALDEREN_STATISTICS_CLOSINGS (WORKSTATION varchar(100), PROCESS_ID integer, PROCESS_NAME varchar(100),
  PRODUCTS_LIST varchar(2000), CLOSING_TIME timestamp);
create table JALDEREN_COMPUTERS (HOSTNAME varchar(100) not null primary key, IP varchar(50), AGENT char(1),
  LAST_HEARTBIT timestamp, USER_IDLE_TIME double precision);
create table JALDEREN_AGENT_PROCESSES (ID integer not null primary key, PROCESS_NAME varchar(100), PROCESS_ID integer,
  COMPUTER_HOSTNAME varchar(100), START_TIME timestamp, IDLE_TIME double precision, LAST_HEARTBIT timestamp,
  USER_NAME varchar(100), SESSION_ID varchar(100));
create table JALDEREN_PROCESS_PRODUCTS (PROCESS_ID integer, LICENSE_ID integer, PRODUCT_NAME varchar(100), UPDATE_FLAG char(1) default '1');
create table JALDEREN_UNMANAGED_WORKSTATIONS (HOSTNAME varchar(100), DATE_FROM timestamp default current_timestamp);
create table JALDEREN_LICENSE_KILL_HS (ID integer not null primary key, PRODUCT_NAME varchar(100), HANDLE varchar(50),
  LICENSE_SERVER varchar(100), PORT varchar(20), LICENSE_START_TIME timestamp, SUCCESSFUL char(1),
  STATION_NAME varchar(100), KILL_TIME timestamp default current_timestamp);
create table JALDEREN_MESSAGES_HS (ID integer not null primary key, HOSTNAME varchar(100), USER_NAME varchar(100),
  PRODUCT_NAME varchar(100), MESSAGE_TYPE integer, DELIVERY_TIME timestamp default current_timestamp);
create sequence GEN_LICENSE_ID;
create sequence GEN_USE_LICENSE_ID;
create sequence GEN_PROCESS_ID;
create sequence GEN_KILL_ID;
create sequence GEN_MESSAGE_ID;
commit;
