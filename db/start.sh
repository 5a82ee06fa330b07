#!/bin/bash
# Starts a private PostgreSQL 15 cluster on 127.0.0.1 (when none answers there) and re-creates the database
# named by $1 (default ks2) from db/schema.sql, then loads the SQL files given after it.
# Idempotent: run it as often as you like.
set -e
DB=${1:-ks2}; shift || true
PGBIN=/usr/lib/postgresql/15/bin
PGDATA=${KS2_PGDATA:-/tmp/ks2-pgdata}
PORT=55432
ROOT=$(cd "$(dirname "$0")/.." && pwd)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -f "$PGDATA/PG_VERSION" ]; then
  mkdir -p "$PGDATA"; [ "$(id -u)" = 0 ] && chown postgres "$PGDATA"
  as_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! "$PGBIN/pg_isready" -q -h 127.0.0.1 -p $PORT; then
  # a server of this folder that doesn't answer (shutting down, or on another port) is stopped first
  as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -w stop >/dev/null 2>&1 || true
  as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $PORT -k /tmp -c max_connections=200" start >/dev/null
fi
export PGOPTIONS="-c client_min_messages=warning"
PSQL="$PGBIN/psql -h 127.0.0.1 -p $PORT -U postgres -v ON_ERROR_STOP=1 -q"
$PSQL -d postgres -c "DROP DATABASE IF EXISTS $DB WITH (FORCE)" -c "CREATE DATABASE $DB"
for f in "$ROOT/db/schema.sql" "$@"; do $PSQL -d "$DB" -f "$f" >/dev/null; done
