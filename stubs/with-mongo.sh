#!/usr/bin/env bash
# Installs and starts the MongoDB stand-in (mongo-server.mjs), runs the given command, then stops the stand-in.
# Port: MONGO_PORT (27017 when unset). Usage: bash stubs/with-mongo.sh COMMAND...
set -e
here="$(cd "$(dirname "$0")" && pwd)"
port="${MONGO_PORT:-27017}"
(cd "$here" && npm ci --no-audit --no-fund >/dev/null)
node "$here/mongo-server.mjs" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  kill -0 $server 2>/dev/null || { echo "MongoDB stand-in did not start" >&2; exit 1; }
  sleep 0.2
done
set +e
"$@"
code=$?
kill $server 2>/dev/null
wait $server 2>/dev/null
exit $code
