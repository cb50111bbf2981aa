#!/usr/bin/env bash
# CouchDB stand-in for the Peldetix server and tests (see server.js): installs its npm packages
# when needed, starts it in the background on the host and port of CouchDb:DatabaseUrl in
# Peldetix.WebUI.Server/appsettings.json, and returns once the database and the admin named
# there exist. Running it again while the server runs only checks the database and admin.
#
# Environment: PELDETIX_COUCHDB_DATA  data and log folder (default /var/tmp/peldetix-couchdb)
set -euo pipefail

cd "$(dirname "$0")"
settings="../../Peldetix.WebUI.Server/appsettings.json"
data_dir="${PELDETIX_COUCHDB_DATA:-/var/tmp/peldetix-couchdb}"

read -r database_url user password < <(node -e '
  const couchDb = JSON.parse(require("fs").readFileSync(process.argv[1], "utf8")).CouchDb;
  console.log(couchDb.DatabaseUrl, couchDb.Username, couchDb.Password);' "$settings")
host_port="$(node -e 'const u = new URL(process.argv[1]); console.log(u.hostname, u.port || 5984)' "$database_url")"
read -r host port <<< "$host_port"

if ! node -e 'fetch(process.argv[1]).then(r => process.exit(r.ok ? 0 : 1), () => process.exit(1))' "http://$host:$port/"; then
    if [ ! -f node_modules/.package-lock.json ] || [ package-lock.json -nt node_modules/.package-lock.json ]; then
        # No install scripts: leveldown loads its bundled prebuilt binary, and the optional
        # sqlite3 adapter, which would try to download one, is not used.
        npm ci --no-audit --no-fund --ignore-scripts
    fi
    mkdir -p "$data_dir"
    nohup node server.js "$host" "$port" "$data_dir" >> "$data_dir/server.log" 2>&1 &
    echo "CouchDB stand-in started (pid $!), log: $data_dir/server.log"
fi

node init-db.js "$database_url" "$user" "$password"
