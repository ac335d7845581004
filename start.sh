#!/usr/bin/env bash
# Starts Galsalia as a user would: `./start.sh` opens the installer, `./start.sh --app` the app.
# Builds first, puts the stand-ins in place (libuser32.so beside the program, the WorkBuddy
# stand-in where Galsalia looks for the assistant) and starts the service stand-in on 127.0.0.1
# with GALSALIA_SERVICE_URL pointing at it. Uses the user's display, or Xvfb where there is none.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
assistant="${XDG_DATA_HOME:-$HOME/.local/share}/Programs/WorkBuddy"
mkdir -p "$assistant" && cp stubs/WorkBuddy/bin/Debug/net48/WorkBuddy.exe "$assistant/"
if [ -z "${GALSALIA_SERVICE_URL:-}" ]; then
  port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
  mono stubs/Service/bin/Debug/net48/GalsaliaService.exe --port "$port" "${GALSALIA_SERVICE_ARGS[@]:-}" &
  service=$!
  trap 'kill $service 2>/dev/null || true' EXIT
  export GALSALIA_SERVICE_URL="http://127.0.0.1:$port"
fi
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/Galsalia.exe "$@"
else xvfb-run -a -s "-screen 0 1280x800x24" mono src/bin/Debug/net48/Galsalia.exe "$@"; fi
