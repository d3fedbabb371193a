#!/bin/sh
# Builds the six parts and the host stand-in, starts the ratings store (PostgreSQL and the SQL Server
# stand-in, see stubs/SqlServerStandIn/start-store.sh) and serves this site on
# http://127.0.0.1:${RATINGS_PORT:-8080}/ with stubs/XspHost (Debian's xsp4 does not start under Mono
# 6.8; see that file). With --background it returns once the site answers.
set -e
SITE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$SITE/.." && pwd)"
PORT="${RATINGS_PORT:-8080}"
dotnet build "$ROOT/Ratings.sln" -nologo -v q
mkdir -p "$SITE/bin"
for part in Microsoft.MSIT.Ratings.PropertyProviders Microsoft.ObviDor Microsoft.MSIT.RatingsCore \
    Microsoft.MSIT.Ratings Microsoft.MSIT.DownloadTracking Microsoft.MSIT.RatingsModification stubs; do
    cp "$ROOT/$part"/bin/Debug/*.dll "$SITE/bin/"
done
mcs -nologo -r:System.Web -out:"$SITE/bin/XspHost.exe" "$ROOT/stubs/XspHost/XspHost.cs"
"$ROOT/stubs/SqlServerStandIn/start-store.sh"
export MONO_IOMAP=all
if [ "$1" = --background ]; then
    LOG="${RATINGS_STORE_DIR:-/tmp/ratings-store}/site.log"
    nohup mono "$SITE/bin/XspHost.exe" "$SITE" "$PORT" >"$LOG" 2>&1 &
    echo $! >"${RATINGS_STORE_DIR:-/tmp/ratings-store}/site.pid"
    for i in $(seq 100); do
        curl -s -o /dev/null "http://127.0.0.1:$PORT/ContentRatingResourceFiles/Skins/Raters/Stars.ascx" && exit 0
        sleep 0.3
    done
    cat "$LOG" >&2
    exit 1
fi
exec mono "$SITE/bin/XspHost.exe" "$SITE" "$PORT"
