#!/usr/bin/env bash
# One-time setup: starts PostgreSQL, makes the database (default azuresync) from src/schema.sql anew,
# and stores the thumbprint of a new signing certificate (stubs/make-cert.sh) as AzureSigningCertificate.
# With --example it loads the example mandator and forgets the example directory's delta states.
set -eu
cd "$(dirname "$0")"
db=${1:-azuresync}
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
su postgres -c "psql -qc \"create role azuresync login password 'azuresync'\"" 2>/dev/null || true
su postgres -c "dropdb --if-exists $db && createdb -O azuresync $db"
export PGPASSWORD=azuresync
sql() { psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U azuresync -d "$db" "$@"; }
sql -f src/schema.sql
thumbprint=$(bash stubs/make-cert.sh)
sql -v thumbprint="$thumbprint" <<'SQL'
insert into configuration (key, value) values ('AzureSigningCertificate', :'thumbprint');
SQL
if [ "${2:-}" = --example ]; then
  sql -f stubs/example/mandator.sql
  rm -f stubs/example/directory.json.tokens
fi
