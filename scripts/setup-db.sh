#!/usr/bin/env bash
# Installs PostgreSQL from Debian's package when it is missing, starts it, and creates the database
# "engine" (owner and password "engine") from src/schema.sql when it is absent.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
as_postgres() { runuser -u postgres -- "$@"; }
until as_postgres psql -qAtc "SELECT 1" >/dev/null 2>&1; do sleep 1; done
if [ -z "$(as_postgres psql -qAtc "SELECT 1 FROM pg_roles WHERE rolname = 'engine'")" ]; then
    as_postgres psql -qc "CREATE ROLE engine LOGIN PASSWORD 'engine'"
fi
if [ -z "$(as_postgres psql -qAtc "SELECT 1 FROM pg_database WHERE datname = 'engine'")" ]; then
    as_postgres psql -qc "CREATE DATABASE engine OWNER engine"
    as_postgres psql -qc "ALTER DATABASE engine SET search_path = gdaflow, gdaphp, public"
    PGPASSWORD=engine psql -q -h localhost -U engine -d engine -v ON_ERROR_STOP=1 -f src/schema.sql
fi
echo "database engine is ready"
