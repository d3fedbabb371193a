#!/bin/sh
# Builds everything, starts the site with its store (site/start.sh --background) and runs the tests
# under Mono; the site and the store are stopped afterwards. Exits non-zero when a test fails.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
"$ROOT/site/start.sh" --background
DIR="${RATINGS_STORE_DIR:-/tmp/ratings-store}"
stop() { kill "$(cat "$DIR/site.pid")" 2>/dev/null || true; "$ROOT/stubs/SqlServerStandIn/start-store.sh" stop >/dev/null 2>&1; }
trap stop EXIT
dotnet build "$ROOT/tests/Ratings.Tests.csproj" -nologo -v q
RUNNER="$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)"
mono "$RUNNER/xunit.console.exe" "$ROOT/tests/bin/Debug/Ratings.Tests.dll" -noshadow
