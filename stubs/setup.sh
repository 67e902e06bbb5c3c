#!/usr/bin/env bash
# Installs what is missing and starts the local servers that ValviFen's stand-ins use:
# Mono, PostgreSQL with stubs/schema.sql, and aiosmtpd on localhost:25, which keeps each message
# as a file in $MAIL_DIR/new.
# A second run changes nothing.
set -euo pipefail
cd "$(dirname "$0")"
MAIL_DIR=${MAIL_DIR:-/tmp/valvifen-mail}

need=()
command -v mono >/dev/null || need+=(mono-complete)
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || need+=(python3-aiosmtpd)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
# A killed server can leave its pid file, and for a moment its process, behind: trust only a server
# that answers, and start it again until it does.
for _ in $(seq 50); do
    pg_isready -q && break
    pg_ctlcluster $cluster start || sleep 0.2
done
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE valvifen LOGIN PASSWORD ''valvifen''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'valvifen') \gexec
SELECT 'CREATE DATABASE valvifen OWNER valvifen' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'valvifen') \gexec
SQL
PGPASSWORD=valvifen PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -U valvifen valvifen -f schema.sql

if ! (exec 3<>/dev/tcp/localhost/25) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l localhost:25 -c aiosmtpd.handlers.Mailbox "$MAIL_DIR" >/dev/null 2>&1 &
    for _ in $(seq 50); do (exec 3<>/dev/tcp/localhost/25) 2>/dev/null && break; sleep 0.2; done
fi
