#!/usr/bin/env bash
# Installs and starts what Revamp needs on this machine (Debian, run as root); safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono-service >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service postgresql >/dev/null
fi

# PostgreSQL stands in for the Oracle server.
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
export PGOPTIONS=--client-min-messages=warning
until pg_isready -q -h 127.0.0.1; do sleep 1; done
su postgres -c "psql -q -tc \"select 1 from pg_roles where rolname = 'revamp'\" | grep -q 1 || psql -q -c \"create role revamp login password 'revamp'\""
for db in revamp revamp_test; do
  su postgres -c "psql -q -tc \"select 1 from pg_database where datname = '$db'\" | grep -q 1 || createdb -O revamp $db"
  PGPASSWORD=revamp psql -q -h 127.0.0.1 -U revamp -d $db -v ON_ERROR_STOP=1 -f database/revamp.sql
done
