# Source this (as root): starts Debian's local PostgreSQL, installing it where absent, gives the
# postgres user a password for TCP logins, and exports RDSDATA_POSTGRES, the server that the
# Data API stand-in (stubs/AWSSDK.RDSDataService) runs statements on.
if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h)" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
read -r pg_version pg_cluster pg_port _ <<<"$(pg_lsclusters -h | head -n 1)"
if ! pg_isready -q -p "$pg_port"; then
    # A server that was killed leaves its socket lock behind, and its pid may live on as a zombie.
    rm -f "/var/run/postgresql/.s.PGSQL.$pg_port.lock"
    pg_ctlcluster "$pg_version" "$pg_cluster" start >/dev/null
fi
su postgres -c "psql -q -p $pg_port -c \"ALTER USER postgres PASSWORD 'postgres'\"" &&
export RDSDATA_POSTGRES="Host=127.0.0.1;Port=$pg_port;Username=postgres;Password=postgres"
