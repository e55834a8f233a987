#!/bin/bash
# Stands in for the MySQL server of the BravaTia server (037, db_type=MySql): Debian's mariadb-server on loopback
# 127.0.0.1:3306 with lower_case_table_names=1, started without systemd; creates the database and its user and,
# when the database has no JALDEREN_VERSION yet, loads 041_BravaTia/scripts/MySql/*.sql in version order
# (the scripts the DB upgrade tool AllDBUpgrade runs). Quiet when all is already up.
# Usage: stubs/mariadb/start.sh [database]   (default bravatia; user bravatia, password bravatia)
set -e
DB=${1:-bravatia}
SCRIPTS=$(cd "$(dirname "$0")/../../041_BravaTia/scripts/MySql" && pwd)
if ! command -v mariadbd >/dev/null; then
  # Needs package lists only when apt has none (or stale ones) for mariadb-server.
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -qq mariadb-server >/dev/null 2>&1 || { apt-get update -qq; apt-get install -y -qq mariadb-server >/dev/null; }
fi
CNF=/etc/mysql/mariadb.conf.d/99-bravatia.cnf
if [ ! -f $CNF ]; then
  printf '[mysqld]\nlower_case_table_names = 1\nbind-address = 127.0.0.1\nport = 3306\n' > $CNF
  # A server the package's own scripts started runs without the setting: stop it.
  mariadb-admin shutdown >/dev/null 2>&1 || true
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  install -d -o mysql -g mysql /run/mysqld
  (setsid mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
  mariadb-admin ping >/dev/null
  echo "mariadb: started on 127.0.0.1:3306"
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$DB\` CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'bravatia'@'localhost' IDENTIFIED BY 'bravatia';
  CREATE USER IF NOT EXISTS 'bravatia'@'127.0.0.1' IDENTIFIED BY 'bravatia';
  GRANT ALL ON \`bravatia%\`.* TO 'bravatia'@'localhost';
  GRANT ALL ON \`bravatia%\`.* TO 'bravatia'@'127.0.0.1';"
if ! mariadb -e "SELECT 1 FROM jalderen_version" "$DB" >/dev/null 2>&1; then
  for f in $(ls "$SCRIPTS"/*.sql | sort -V); do mariadb "$DB" < "$f"; done
  echo "mariadb: database $DB created from $(ls "$SCRIPTS" | tr '\n' ' ')"
fi
