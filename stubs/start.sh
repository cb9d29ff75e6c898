#!/usr/bin/env bash
# Stand-in for SQL Server (not SQL Server): readies Debian's PostgreSQL and gss-ntlmssp, then starts
# the TDS stand-in in stubs/TdsServer in the background and returns once it listens. Run as root;
# running it again is harmless. TDS_PORT changes the port (1433).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${TDS_PORT:-1433}

need=()
dpkg -s postgresql >/dev/null 2>&1 || need+=(postgresql)
dpkg -s gss-ntlmssp >/dev/null 2>&1 || need+=(gss-ntlmssp)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# The local socket is trusted (trusted logins arrive there as the NTLM user); TCP asks a password.
version=$(ls /etc/postgresql | sort -n | tail -n 1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
cat > "/etc/postgresql/$version/main/pg_hba.conf" <<HBA
local all all trust
host all all 127.0.0.1/32 scram-sha-256
host all all ::1/128 scram-sha-256
HBA
if pg_isready -q; then
  pg_ctlcluster "$version" main reload
else
  # A lock file left by a server that was not stopped names a PID that may now be another process.
  rm -f /var/run/postgresql/.s.PGSQL.*.lock "/var/lib/postgresql/$version/main/postmaster.pid"
  pg_ctlcluster "$version" main start
fi

psql -q -U postgres -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE DATABASE dsqlcmd' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'dsqlcmd')\gexec
DO $$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dsqluser') THEN CREATE ROLE dsqluser LOGIN; END IF;
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'winuser') THEN CREATE ROLE winuser LOGIN; END IF;
END $$;
ALTER ROLE dsqluser PASSWORD 'dsqlpass';
\c dsqlcmd
GRANT CREATE ON SCHEMA public TO dsqluser, winuser;
SQL

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! listening; then
  dotnet build "$here/TdsServer" -c Release -o "$here/TdsServer/bin/out" -v q -nologo >/dev/null
  NTLM_USER_FILE="$here/ntlm-users" TDS_PORT=$port \
    nohup dotnet "$here/TdsServer/bin/out/TdsServer.dll" >"$here/TdsServer/bin/server.log" 2>&1 &
  for _ in $(seq 60); do listening && exit 0; sleep 1; done
  echo "the TDS stand-in did not start; see $here/TdsServer/bin/server.log" >&2
  exit 1
fi
