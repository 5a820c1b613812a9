#!/usr/bin/env bash
# Starts a throwaway MariaDB (fresh data directory in a temporary folder, 127.0.0.1, its own port,
# --lower-case-table-names=1), creates the test databases and user, loads db/mysql.sql,
# runs the given command against it and stops the server again, keeping the command's exit code.
# Usage: bash db/with-mariadb.sh COMMAND [ARGS...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${MIBELIX_DB_PORT:-3417}
tmp=$(mktemp -d)
me=$(id -un)
stop() {
    if [ -f "$tmp/mariadb.pid" ]; then
        kill "$(cat "$tmp/mariadb.pid")" 2>/dev/null || true
        for _ in $(seq 1 60); do [ -f "$tmp/mariadb.pid" ] || break; sleep 0.5; done
    fi
    rm -rf "$tmp"
}
trap stop EXIT
mkdir "$tmp/tmp"

mariadb-install-db --no-defaults --datadir="$tmp/data" --tmpdir="$tmp/tmp" --user="$me" \
    --auth-root-authentication-method=socket >"$tmp/install.log" 2>&1 || { cat "$tmp/install.log"; exit 1; }
mariadbd --no-defaults --datadir="$tmp/data" --tmpdir="$tmp/tmp" --socket="$tmp/mariadb.sock" --pid-file="$tmp/mariadb.pid" \
    --bind-address=127.0.0.1 --port="$port" --user="$me" --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    --skip-log-bin --log-error="$tmp/error.log" >"$tmp/stdout.log" 2>&1 &
for _ in $(seq 1 120); do
    mariadb --no-defaults -S "$tmp/mariadb.sock" -uroot -e "select 1" >/dev/null 2>&1 && break
    sleep 0.5
done
sql() { mariadb --no-defaults -S "$tmp/mariadb.sock" -uroot "$@"; }
sql -e "select 1" >/dev/null || { cat "$tmp/error.log"; exit 1; }
sql <<'SQL'
create database mibelix character set utf8mb4;
create user 'mibelix'@'127.0.0.1' identified by 'mibelix';
create user 'mibelix'@'localhost' identified by 'mibelix';
grant all on *.* to 'mibelix'@'127.0.0.1';
grant all on *.* to 'mibelix'@'localhost';
SQL
sql mibelix < "$root/db/mysql.sql"

set +e
"$@"
rc=$?
set -e
exit $rc
