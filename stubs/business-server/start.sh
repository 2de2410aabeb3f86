#!/usr/bin/env bash
# Starts the business-server stand-in (server.py) in the background on 127.0.0.1, after making and
# trusting its certificate (cert.sh), and prints the settings that point the app at it.
# Usage: stubs/business-server/start.sh [port [server.py options]]   (default 8443; the log goes to <cache>/server.log)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-${RENLABEX_STUB_PORT:-8443}}
cache=$("$here/cert.sh")
log="$cache/server.log"
RENLABEX_STUB_CACHE="$cache" nohup python3 "$here/server.py" --port "$port" "${@:2}" >"$log" 2>&1 &
pid=$!
for _ in $(seq 100); do
  if grep -q '^listening ' "$log" 2>/dev/null; then break; fi
  if ! kill -0 "$pid" 2>/dev/null; then cat "$log" >&2; exit 1; fi
  sleep 0.1
done
origin=$(sed -n 's/^listening //p' "$log")
[ -n "$origin" ] || { cat "$log" >&2; exit 1; }
echo "# stand-in pid $pid, log $log"
for name in RENLABEX_BUSINESS_URL RENLABEX_VBUS_URL RENLABEX_UPDATES_URL RENLABEX_DOWNLOADS_URL RENLABEX_COMPONENTS_URL RENLABEX_LIVE_URL RENLABEX_CCTV_URL RENLABEX_FILES_URL; do
  echo "export $name=$origin"
done
