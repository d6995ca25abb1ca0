#!/usr/bin/env bash
# Builds the libraries and runs all tests.
# The licence tests (Keygen) need a MariaDB: Debian's mariadb-server is installed when absent and
# started with its own data folder and socket under /tmp (no TCP port); an empty test database gets
# the schema from tools/DbSetup, and the tests find its access file in TALVITIX_TEST_DB_ACCESS.
set -euo pipefail
cd "$(dirname "$0")"
PATH="$PATH:/usr/sbin"

if ! command -v mariadbd >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q </dev/null && apt-get install -y -q mariadb-server </dev/null
fi

DB=$(mktemp -d /tmp/talvitix-db.XXXXXX)
MARIADB=
stop_db() {
  if [ -n "$MARIADB" ]; then kill "$MARIADB" 2>/dev/null; wait "$MARIADB" 2>/dev/null || true; fi
  rm -rf "$DB"
}
trap stop_db EXIT
mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$DB/data" --skip-test-db \
  --auth-root-authentication-method=socket --auth-root-socket-user="$(id -un)" >"$DB/install.log" 2>&1 \
  || { cat "$DB/install.log"; exit 1; }
mariadbd --no-defaults --user="$(id -un)" --datadir="$DB/data" --socket="$DB/mariadbd.sock" \
  --skip-networking --pid-file="$DB/mariadbd.pid" --log-error="$DB/mariadbd.log" </dev/null 2>>"$DB/mariadbd.log" &
MARIADB=$!
for _ in $(seq 60); do
  mariadb-admin --no-defaults --socket="$DB/mariadbd.sock" -u root ping >/dev/null 2>&1 && break
  sleep 0.5
done
mariadb --no-defaults --socket="$DB/mariadbd.sock" -u root <<'SQL' || { cat "$DB/mariadbd.log"; exit 1; }
CREATE DATABASE talvitix_test CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER 'talvitix'@'localhost' IDENTIFIED BY 'talvitix-test';
GRANT ALL ON talvitix_test.* TO 'talvitix'@'localhost';
SQL
cat >"$DB/ibm_access.txt" <<EOF
DATABASE:
host: $DB/mariadbd.sock
User: talvitix
Pass: talvitix-test
Database: talvitix_test
EOF
export TALVITIX_TEST_DB_ACCESS="$DB/ibm_access.txt"

dotnet run --project tools/DbSetup -- init --ssl-mode None --access "$TALVITIX_TEST_DB_ACCESS"
dotnet build examples/Keygen --nologo -v q
dotnet test tests/Talvitix.Tests --nologo
