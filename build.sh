#!/usr/bin/env bash
# Builds the program, its tests and the stand-ins in stubs/ (libuser32.so goes beside each build).
set -euo pipefail
cd "$(dirname "$0")"
# One build at a time on this machine; test.sh holds the lock while it copies what it runs.
[ -n "${GALSALIA_LOCKED:-}" ] || exec env GALSALIA_LOCKED=1 flock /tmp/galsalia-build.lock "$0" "$@"
for project in src/Galsalia.csproj stubs/WorkBuddy/WorkBuddy.csproj stubs/Service/Service.csproj tests/Galsalia.Tests/Galsalia.Tests.csproj; do
  dotnet build -nologo -v q -clp:"ErrorsOnly;NoSummary" "$project"
done
for dir in src/bin/Debug/net48 tests/Galsalia.Tests/bin/Debug/net48; do
  gcc -shared -fPIC -O2 -o "$dir/libuser32.so" stubs/user32.c
done
