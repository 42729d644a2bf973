#!/usr/bin/env bash
# Stops the stand-in for the product's backend: the HTTP server and MariaDB started by start.sh.
root="$(cd "$(dirname "$0")/../.." && pwd)"
run="$root/.run"
if [ -f "$run/server/server.pid" ]; then
  kill "$(cat "$run/server/server.pid")" 2>/dev/null
  rm -f "$run/server/server.pid"
fi
mariadb-admin --socket="$run/mariadb/mysqld.sock" -uroot shutdown 2>/dev/null || true
