#!/usr/bin/env bash
# Starts the web API on http://127.0.0.1:$PORT (7700) against a private PostgreSQL cluster on 127.0.0.1:$PGPORT (7710)
# and the grid stand-in (stubs/GridServer) on 127.0.0.1:$GRID_PORT (7720), all kept in Aldator.Modules.WebService.Api/.run/,
# and stops both when the API ends. The API ending with exit code 75 (its restart request, e.g. after a database provider
# change) starts it again, as a service manager would. The first start makes the token signing certificate (signing.pfx)
# and sets the built-in administrator's password (admin@localhost.net): $ADMIN_PASSWORD, else a random one in .run/admin-password.
set -euo pipefail
api="$(cd "$(dirname "$0")" && pwd)"
run="$api/.run"
port=${PORT:-7700} pgport=${PGPORT:-7710} gridport=${GRID_PORT:-7720}
mkdir -p "$run/home"

# The token signing certificate (its private key stays in this folder, out of git)
if [ ! -f "$api/signing.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Aldator token signing" \
        -keyout "$run/signing.key" -out "$run/signing.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$run/signing.key" -in "$run/signing.crt" -out "$api/signing.pfx" -passout pass:
    rm "$run/signing.key"
fi
[ -f "$run/admin-password" ] || (umask 077; echo "${ADMIN_PASSWORD:-$(openssl rand -base64 12)}" > "$run/admin-password")

# PostgreSQL: a private cluster run by the postgres user, trusting connections from 127.0.0.1 only
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -d "$run/pg" ]; then
    mkdir "$run/pg"
    [ "$(id -u)" = 0 ] && chown postgres "$run/pg"
    as_pg "$pgbin/initdb" -D "$run/pg/data" -U postgres --auth=trust >/dev/null
fi
as_pg "$pgbin/pg_ctl" -D "$run/pg/data" -l "$run/pg/log" -w -o "-c listen_addresses=127.0.0.1 -p $pgport -k $run/pg" start >/dev/null
trap 'as_pg "$pgbin/pg_ctl" -D "$run/pg/data" -m fast -w stop >/dev/null || true' EXIT

# The grid stand-in: writes $SYDAVAN_HOME/sydavan_params.txt, which bootstrapGateways=~ reads
dotnet build "$api/../stubs/GridServer/GridServer.csproj" -o "$run/grid" >/dev/null
rm -f "$run/home/sydavan_params.txt"
SYDAVAN_HOME="$run/home" dotnet "$run/grid/GridServer.dll" "$gridport" >"$run/grid.log" 2>&1 &
gridpid=$!
trap 'kill $gridpid 2>/dev/null || true; as_pg "$pgbin/pg_ctl" -D "$run/pg/data" -m fast -w stop >/dev/null || true' EXIT
for _ in $(seq 100); do [ -f "$run/home/sydavan_params.txt" ] && break; sleep 0.2; done

export SYDAVAN_HOME="$run/home"
# The database configuration the program opens its databases from and keeps in sync with the grid (a provider change rewrites it)
[ -f "$api/appsettings.linux.json" ] || cat > "$api/appsettings.linux.json" <<EOF
{ "DatabaseConfiguration": { "Provider": "PostgreSQL",
    "ACDatabase": { "ConnectionString": "Host=127.0.0.1;Port=$pgport;Database=aldator_web;Username=postgres" },
    "ISDatabase": { "ConnectionString": "Host=127.0.0.1;Port=$pgport;Database=aldator_identity;Username=postgres" } } }
EOF
export Security__Authentication__ValidIssuer="http://127.0.0.1:$port/auth"
export Security__Authentication__AdminPassword="$(cat "$run/admin-password")"
echo "Web API: http://127.0.0.1:$port/ (sign in as admin@localhost.net, password in $run/admin-password)"

dotnet build "$api/Aldator.Modules.WebService.Api.csproj" >/dev/null
while :; do
    status=0
    dotnet run --no-build --project "$api/Aldator.Modules.WebService.Api.csproj" -- --urls "http://127.0.0.1:$port" || status=$?
    [ "$status" = 75 ] || exit "$status"
    echo "Restarting the web API (restart requested)"
done
