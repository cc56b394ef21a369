#!/usr/bin/env bash
# Installs PostgreSQL when missing, starts it, (re)creates the database "backend" and loads schema.sql.
set -eu
cd "$(dirname "$0")/.."
if ! dpkg -s postgresql >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
# A server killed on a former run can leave its socket lock behind, naming a process that is not a live server.
pg_isready -q || rm -f /var/run/postgresql/.s.PGSQL.5432.lock
service postgresql start
psql() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
psql -c "ALTER ROLE postgres PASSWORD 'postgres'"
psql -c "DROP DATABASE IF EXISTS backend WITH (FORCE)"
psql -c "CREATE DATABASE backend"
psql -d backend < schema.sql
