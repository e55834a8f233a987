#!/bin/bash
# Stands in for the Firebird server of the legacy QuadeVex.BravaTia server (037 src/QuadeVex/BravaTia):
# Debian's firebird3.0-server on loopback, SYSDBA/masterkey (as Data/FirebirdDataAccess connects),
# and its database created from quadevex.sql when missing.
# Usage: stubs/firebird/start.sh [database path]   (default /var/lib/firebird/3.0/data/quadevex.fdb)
# Idempotent; quiet when the server is up and the database exists.
set -e
DB=${1:-/var/lib/firebird/3.0/data/quadevex.fdb}
DIR=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/fbguard ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server >/dev/null
fi
if ! grep -q '^ISC_PASSWORD="masterkey"' /etc/firebird/3.0/SYSDBA.password; then
  # Set while the server is down, through the security database itself.
  /etc/init.d/firebird3.0 stop >/dev/null || true
  echo "alter user SYSDBA password 'masterkey';" | isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
fi
pidof fbguard >/dev/null || /etc/init.d/firebird3.0 start
for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
if [ ! -f "$DB" ]; then
  # The server, as user firebird, creates the file: a missing folder is made for that user.
  [ -d "$(dirname "$DB")" ] || install -d -o firebird -g firebird "$(dirname "$DB")"
  { echo "create database 'localhost:$DB' user 'SYSDBA' password 'masterkey';"; cat "$DIR/quadevex.sql"; } | isql-fb -q -bail
  echo "firebird: localhost:$DB (SYSDBA/masterkey)"
fi
