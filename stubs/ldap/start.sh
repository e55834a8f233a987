#!/bin/sh
# Stand-in for the customer's LDAP directory (Active Directory / OpenLDAP): Debian's slapd on loopback,
# port ${LDAP_STUB_PORT:-3890}, suffix dc=example,dc=test, admin cn=admin,dc=example,dc=test / secret,
# filled from directory.ldif. Installs slapd non-interactively when missing. Idempotent: returns at once
# when the stand-in already answers.
set -e
PORT=${LDAP_STUB_PORT:-3890}
DIR=${LDAP_STUB_DIR:-/tmp/ldap-stub}
HERE=$(cd "$(dirname "$0")" && pwd)
SEARCH="ldapsearch -x -H ldap://127.0.0.1:$PORT -b dc=example,dc=test -s base"

# Up and already with the AD classes of config.ldif: nothing to do. Up with an older config: replace it.
if command -v ldapsearch >/dev/null 2>&1 && $SEARCH >/dev/null 2>&1; then
    ldapsearch -x -LLL -H "ldap://127.0.0.1:$PORT" -b cn=Subschema -s base objectClasses 2>/dev/null | grep -q "NAME 'adTop'" && exit 0
    [ -f "$DIR/data/slapd.pid" ] && kill "$(cat "$DIR/data/slapd.pid")" && sleep 1
fi

if ! command -v slapd >/dev/null 2>&1 && [ ! -x /usr/sbin/slapd ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y -q slapd ldap-utils >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q slapd ldap-utils >/dev/null; }
fi

rm -rf "$DIR" && mkdir -p "$DIR/slapd.d" "$DIR/data"
sed "s|@DATA@|$DIR/data|" "$HERE/config.ldif" > "$DIR/config.ldif"
/usr/sbin/slapadd -n 0 -F "$DIR/slapd.d" -l "$DIR/config.ldif"
/usr/sbin/slapadd -n 1 -F "$DIR/slapd.d" -l "$HERE/directory.ldif"
/usr/sbin/slapd -h "ldap://127.0.0.1:$PORT/" -F "$DIR/slapd.d"

i=0
until $SEARCH >/dev/null 2>&1; do
    i=$((i+1)); [ $i -gt 50 ] && { echo "slapd stand-in did not start" >&2; exit 1; }
    sleep 0.2
done
