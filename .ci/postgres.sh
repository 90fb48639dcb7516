# Sourced by build.sh test: starts the machine's PostgreSQL on 127.0.0.1 for the usage-log test
# and exports WELLAVIO_TEST_PG (needs root and Debian's postgresql package).
PGV=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$PGV main " || pg_createcluster "$PGV" main
pg_ctlcluster "$PGV" main stop >/dev/null 2>&1 || true
pg_ctlcluster -o "-c listen_addresses=127.0.0.1" "$PGV" main start
PGPORT=$(pg_lsclusters -h | awk -v v="$PGV" '$1==v && $2=="main" {print $3}')
pgq() { runuser -u postgres -- psql -p "$PGPORT" -qtAc "$1"; }
[ "$(pgq "SELECT 1 FROM pg_roles WHERE rolname='wellavio'")" = 1 ] || pgq "CREATE ROLE wellavio LOGIN PASSWORD 'wellavio'"
[ "$(pgq "SELECT 1 FROM pg_database WHERE datname='wellavio'")" = 1 ] || pgq "CREATE DATABASE wellavio OWNER wellavio"
export WELLAVIO_TEST_PG="Host=127.0.0.1;Port=$PGPORT;Username=wellavio;Password=wellavio;Database=wellavio"
