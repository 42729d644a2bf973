#!/usr/bin/env bash
# Starts the stand-in for the product's backend (not in this repository): MariaDB (Debian's
# mariadbd, data under .run/mariadb, TCP 127.0.0.1:3307) with schema + seed, the test package
# zip built from stubs/server/package/, and the HTTP server on http://127.0.0.1:8765/.
# Does nothing that is already running; loads schema + seed (which resets the seed rows) each time.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
run="$root/.run"
db="$run/mariadb"
srv="$run/server"
sock="$db/mysqld.sock"
mkdir -p "$db" "$srv/packages" "$srv/results"

if ! mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$db/data/mysql" ]; then
    mariadb-install-db --user=root --datadir="$db/data" --auth-root-authentication-method=socket >"$db/install.log" 2>&1
  fi
  nohup mariadbd --user=root --datadir="$db/data" --socket="$sock" --pid-file="$db/mariadbd.pid" \
    --bind-address=127.0.0.1 --port=3307 --log-error="$db/error.log" >/dev/null 2>&1 &
  for i in $(seq 1 60); do
    mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
  done
fi

mariadb --socket="$sock" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS clients CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'server'@'127.0.0.1' IDENTIFIED BY 'server';
GRANT ALL ON clients.* TO 'server'@'127.0.0.1';
SQL
mariadb --socket="$sock" -uroot clients < "$here/schema.sql"
mariadb --socket="$sock" -uroot clients < "$here/seed.sql"

# The test package the seed's test points at (test.test_path = packages/test_package.zip).
# Images and videos named by a src in definition.xml and not kept in package/ are made here: blank
# images (ImageMagick) and a short test-pattern video (ffmpeg).
pkg="$srv/package"
rm -rf "$pkg" "$srv/packages/test_package.zip"
cp -r "$here/package" "$pkg"
for f in $(grep -o 'src="[^"]*\.\(jpg\|png\|mp4\)"' "$pkg/definition.xml" | sed 's/src="//;s/"$//' | sort -u); do
  [ -f "$pkg/$f" ] && continue
  mkdir -p "$(dirname "$pkg/$f")"
  case "$f" in
    *.mp4) ffmpeg -loglevel error -y -f lavfi -i testsrc=duration=3:size=640x360:rate=25 -pix_fmt yuv420p "$pkg/$f" ;;
    *) convert -size 1280x720 xc:white "$pkg/$f" ;;
  esac
done
(cd "$pkg" && zip -qr -X "$srv/packages/test_package.zip" .)
# The pages a web task opens, served under /www/.
rm -rf "$srv/www"; if [ -d "$here/www" ]; then cp -r "$here/www" "$srv/www"; fi

if ! curl -s -o /dev/null http://127.0.0.1:8765/; then
  dotnet build "$here/Server.csproj" -v q -nologo -o "$srv/bin" >"$srv/build.log" 2>&1 || { cat "$srv/build.log"; exit 1; }
  SERVER_PREFIX=http://127.0.0.1:8765/ DATA_DIR="$srv" \
  DB_CONN="Server=127.0.0.1;Port=3307;User ID=server;Password=server;Database=clients;TreatTinyAsBoolean=false;AllowUserVariables=true;ConvertZeroDateTime=true" \
    nohup dotnet "$srv/bin/Server.dll" >"$srv/server.log" 2>&1 &
  echo $! > "$srv/server.pid"
  for i in $(seq 1 60); do
    curl -s -o /dev/null http://127.0.0.1:8765/ && break
    sleep 0.5
  done
fi
curl -s -o /dev/null http://127.0.0.1:8765/ || { echo "server stand-in did not start, see $srv/server.log" >&2; exit 1; }
echo "stand-in server on http://127.0.0.1:8765/ (MariaDB 127.0.0.1:3307, data in .run/)"
