#!/usr/bin/env bash
# STAND-IN for Microsoft SQL Server: makes a throwaway Kerberos realm (Debian's krb5-kdc and
# krb5-user) in a temporary folder, registers MSSQLSvc/localhost and MSSQLSvc/<this machine>, runs
# kinit, builds and starts the stand-in server on 127.0.0.1:1433, and gives the programs the
# environment they need (KRB5_CONFIG, KRB5CCNAME).
#   stubs/SqlServerStandIn/standin.sh COMMAND...   runs COMMAND with the stand-in, then stops it
#   source stubs/SqlServerStandIn/standin.sh       starts it and keeps it (and the environment)
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
STANDIN_HOME=${STANDIN_HOME:-$(mktemp -d /tmp/sqlstandin.XXXXXX)}
STANDIN_PORT=${STANDIN_PORT:-1433}
realm=STANDIN.LOCAL
host=$(hostname)
mkdir -p "$STANDIN_HOME/data"
cat > "$STANDIN_HOME/krb5.conf" <<CONF
[libdefaults]
 default_realm = $realm
 dns_lookup_realm = false
 dns_lookup_kdc = false
 rdns = false
[realms]
 $realm = {
  kdc = 127.0.0.1:18888
 }
[domain_realm]
 localhost = $realm
 $host = $realm
CONF
cat > "$STANDIN_HOME/kdc.conf" <<CONF
[kdcdefaults]
 kdc_ports = 18888
 kdc_tcp_ports = 18888
[realms]
 $realm = {
  database_name = $STANDIN_HOME/principal
  key_stash_file = $STANDIN_HOME/stash
  acl_file = $STANDIN_HOME/kadm5.acl
 }
CONF
export KRB5_CONFIG=$STANDIN_HOME/krb5.conf KRB5_KDC_PROFILE=$STANDIN_HOME/kdc.conf KRB5CCNAME=FILE:$STANDIN_HOME/ccache
if [ ! -f "$STANDIN_HOME/principal" ]; then
  kdb5_util create -s -r $realm -P standin-master >/dev/null 2>&1
  kadmin.local -q "addprinc -pw standin-user user" >/dev/null 2>&1
  for p in localhost "localhost:$STANDIN_PORT" "$host" "$host:$STANDIN_PORT"; do
    kadmin.local -q "addprinc -randkey MSSQLSvc/$p" >/dev/null 2>&1
  done
fi
krb5kdc -P "$STANDIN_HOME/kdc.pid"
echo standin-user | kinit user >/dev/null
dotnet build "$here/SqlServerStandIn.csproj" -v q -nologo >/dev/null
dotnet "$here/bin/Debug/net10.0/SqlServerStandIn.dll" --port "$STANDIN_PORT" --data "$STANDIN_HOME/data" > "$STANDIN_HOME/server.log" 2>&1 &
echo $! > "$STANDIN_HOME/server.pid"
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$STANDIN_PORT) 2>/dev/null && break; sleep 0.2; done
export STANDIN_HOME
stop_standin() { kill "$(cat "$STANDIN_HOME/server.pid")" "$(cat "$STANDIN_HOME/kdc.pid")" 2>/dev/null; }
if [ $# -gt 0 ]; then
  "$@"; status=$?
  stop_standin
  exit $status
fi
echo "SQL Server stand-in on 127.0.0.1:$STANDIN_PORT, data in $STANDIN_HOME/data (stop_standin stops it)"
