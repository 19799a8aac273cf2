#!/usr/bin/env bash
# Starts the SQL Server stand-in: the local PostgreSQL 15 with the role b2b and the database
# "FH_CALRANEX" (db/FH_CALRANEX.sql), and the TDS server of stubs/SqlServer on 127.0.0.1:1433.
# Idempotent: it installs, creates and starts only what is missing.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -yq postgresql-15 postgresql-client-15
fi
pg_lsclusters -h | grep -q '^15 \+main ' || pg_createcluster 15 main
if ! pg_lsclusters -h | grep -q '^15 \+main .* online '; then
  # The socket's lock left by a postmaster that was killed refuses the start when its PID is reused.
  rm -f /var/run/postgresql/.s.PGSQL.5432 /var/run/postgresql/.s.PGSQL.5432.lock
  pg_ctlcluster 15 main start
fi

como_postgres() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -tA "$@"; }
if [ -z "$(como_postgres -c "select 1 from pg_roles where rolname = 'b2b'")" ]; then
  como_postgres -c "create role b2b login password 'b2b'"
fi
if [ -z "$(como_postgres -c "select 1 from pg_database where datname = 'FH_CALRANEX'")" ]; then
  como_postgres -c 'create database "FH_CALRANEX" owner b2b'
  PGPASSWORD=b2b psql -q -v ON_ERROR_STOP=1 -h localhost -U b2b -d FH_CALRANEX -f db/FH_CALRANEX.sql
fi

escucha() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! escucha; then
  dotnet build stubs/SqlServer -c Release -o stubs/SqlServer/bin/standin -nologo -v q
  setsid nohup dotnet stubs/SqlServer/bin/standin/SqlServer.dll </dev/null >/tmp/sqlserver-standin.log 2>&1 &
  for _ in $(seq 1 60); do
    escucha && exit 0
    sleep 1
  done
  echo "the SQL Server stand-in did not answer on 127.0.0.1:1433; see /tmp/sqlserver-standin.log" >&2
  exit 1
fi
