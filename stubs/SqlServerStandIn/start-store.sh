#!/bin/sh
# Starts the ratings store on this machine: a PostgreSQL cluster in a work folder (loopback only)
# with the schema and procedures of 004 and 005 loaded, and the SQL Server stand-in in front of it
# on 127.0.0.1:14330. "start-store.sh stop" stops both.
# RATINGS_STORE_DIR (default /tmp/ratings-store) holds the cluster, the logs and the pids.
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
DIR="${RATINGS_STORE_DIR:-/tmp/ratings-store}"
PGPORT="${RATINGS_PG_PORT:-5439}"
LISTEN="${SQLSTANDIN_LISTEN:-127.0.0.1:14330}"
PGBIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ "$1" = stop ]; then
    [ -f "$DIR/standin.pid" ] && kill "$(cat "$DIR/standin.pid")" 2>/dev/null || true
    [ -d "$DIR/data" ] && as_pg "$PGBIN/pg_ctl" -D "$DIR/data" -m fast stop || true
    exit 0
fi

mkdir -p "$DIR"
[ "$(id -u)" = 0 ] && chown postgres "$DIR"
if [ ! -f "$DIR/data/PG_VERSION" ]; then
    as_pg "$PGBIN/initdb" -D "$DIR/data" -A trust -U postgres >"$DIR/initdb.log"
fi
if ! as_pg "$PGBIN/pg_ctl" -D "$DIR/data" status >/dev/null 2>&1; then
    as_pg "$PGBIN/pg_ctl" -D "$DIR/data" -l "$DIR/postgres.log" -w \
        -o "-p $PGPORT -k $DIR -c listen_addresses=127.0.0.1" start >/dev/null
fi
PSQL="env PGOPTIONS=-cclient_min_messages=warning $PGBIN/psql -q -h 127.0.0.1 -p $PGPORT -U postgres -v ON_ERROR_STOP=1"
$PSQL -d postgres -c "DROP DATABASE IF EXISTS ratingstore WITH (FORCE)" -c "CREATE DATABASE ratingstore"
$PSQL -d ratingstore -f "$ROOT/Microsoft.MSIT.Ratings/sql/RatingStore.sql" \
    -f "$ROOT/Microsoft.MSIT.DownloadTracking/sql/Downloads.sql" >/dev/null

[ -f "$DIR/standin.pid" ] && kill "$(cat "$DIR/standin.pid")" 2>/dev/null || true
dotnet build "$HERE/SqlServerStandIn.csproj" -nologo -v q -o "$DIR/standin" >"$DIR/standin-build.log"
SQLSTANDIN_LISTEN="$LISTEN" \
SQLSTANDIN_POSTGRES="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=ratingstore" \
    nohup dotnet "$DIR/standin/SqlServerStandIn.dll" >"$DIR/standin.log" 2>&1 &
echo $! >"$DIR/standin.pid"
for i in $(seq 50); do
    grep -q listening "$DIR/standin.log" && exit 0
    sleep 0.2
done
cat "$DIR/standin.log" >&2
exit 1
