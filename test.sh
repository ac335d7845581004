#!/usr/bin/env bash
# Builds everything and runs the tests under Mono inside Xvfb, in a throwaway HOME. Starts the
# service stand-in on 127.0.0.1 unless GALSALIA_SERVICE_URL already names a running one.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
run=$(mktemp -d /tmp/galsalia-run.XXXXXX)
GALSALIA_LOCKED=1 flock /tmp/galsalia-build.lock bash -c "./build.sh && mkdir -p '$run/tests' '$run/service' '$run/workbuddy' && cp -r tests/Galsalia.Tests/bin/Debug/net48/. '$run/tests' && cp -r stubs/Service/bin/Debug/net48/. '$run/service' && cp -r stubs/WorkBuddy/bin/Debug/net48/. '$run/workbuddy'"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export HOME=$(mktemp -d /tmp/galsalia-test.XXXXXX)
export GALSALIA_OPENED="$HOME/../$(basename "$HOME").opened" PATH="$root/tests/Galsalia.Tests/tools:$PATH"
export GALSALIA_STUBS="$root/stubs" GALSALIA_WORKBUDDY="$run/workbuddy/WorkBuddy.exe"
if [ -z "${GALSALIA_SERVICE_URL:-}" ]; then
  port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
  mono "$run/service/GalsaliaService.exe" --port "$port" > "$HOME/../$(basename "$HOME").service.log" 2>&1 &
  service=$!
  trap 'kill $service 2>/dev/null || true' EXIT
  export GALSALIA_SERVICE_URL="http://127.0.0.1:$port"
  for i in $(seq 50); do curl -s -o /dev/null "$GALSALIA_SERVICE_URL/" && break; sleep 0.2; done
fi
status=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" "$run/tests/Galsalia.Tests.dll" -noshadow -parallel none -xml "$HOME/results.xml" "$@" || status=$?
python3 - "$HOME/results.xml" <<'PY'
import sys, xml.etree.ElementTree as E
try: a = E.parse(sys.argv[1]).getroot().find("assembly")
except Exception: print("0 passed, 1 failed"); sys.exit()
print(f"{a.get('passed')} passed, {a.get('failed')} failed" + (f", {a.get('skipped')} skipped" if a.get('skipped') != "0" else ""))
PY
exit $status
