#!/bin/sh
# Stand-in for the customer's SMTP server: starts smtp_sink.py on 127.0.0.1:${SMTP_STUB_PORT:-2525}, storing
# each message in ${SMTP_STUB_DIR:-/tmp/smtp-stub}/<n>.eml. Installs python3-aiosmtpd when missing.
# Idempotent: returns at once when the sink already listens.
set -e
PORT=${SMTP_STUB_PORT:-2525}
DIR=${SMTP_STUB_DIR:-/tmp/smtp-stub}
PY=/usr/bin/python3   # Debian's python, where apt puts aiosmtpd
HERE=$(cd "$(dirname "$0")" && pwd)
up() { $PY -c "import socket,sys; s=socket.socket(); s.settimeout(1); sys.exit(s.connect_ex(('127.0.0.1',$PORT)))"; }
up && exit 0
if ! $PY -c "import aiosmtpd" 2>/dev/null; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y -q python3-aiosmtpd >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q python3-aiosmtpd >/dev/null; }
fi
mkdir -p "$DIR"
nohup $PY "$HERE/smtp_sink.py" "$PORT" "$DIR" >"$DIR/sink.log" 2>&1 &
i=0
until up; do
    i=$((i+1)); [ $i -gt 50 ] && { echo "SMTP stand-in did not start" >&2; exit 1; }
    sleep 0.2
done
