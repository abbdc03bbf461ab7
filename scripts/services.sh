# Sourced by start.sh and test.sh: builds the app and the stand-ins and starts them in the
# background. Usage: start_services <seed.json> <app log file>; stop_services stops what it started.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
SERVICE_PIDS=()

wait_for_port() {
    for _ in $(seq 1 120); do
        if (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; then return 0; fi
        sleep 0.5
    done
    echo "port $1 did not open" >&2
    return 1
}

start_services() {
    local seed=$1 applog=$2
    cd "$ROOT"
    bash stubs/setup.sh
    dotnet build src/DordeVio.csproj -nologo -v q
    dotnet build stubs/StandIn/StandIn.csproj -nologo -v q -o .run/standin
    mkdir -p .run
    export SHAREPOINT_STANDIN_ROOT=${SHAREPOINT_STANDIN_ROOT:-$ROOT/.run/sharepoint}
    mkdir -p "$SHAREPOINT_STANDIN_ROOT"
    trap stop_services EXIT
    trap "exit 143" TERM INT
    dotnet .run/standin/StandIn.dll "$seed" > .run/standin.log 2>&1 &
    SERVICE_PIDS+=($!)
    fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000 > "$applog" 2>&1 &
    SERVICE_PIDS+=($!)
    nginx -p "$ROOT/" -c scripts/nginx.conf &
    SERVICE_PIDS+=($!)
    wait_for_port 5080 && wait_for_port 443 && wait_for_port 9000 && wait_for_port 8080
}

stop_services() {
    if [ ${#SERVICE_PIDS[@]} -gt 0 ]; then
        kill "${SERVICE_PIDS[@]}" 2>/dev/null || true
        wait "${SERVICE_PIDS[@]}" 2>/dev/null || true
        SERVICE_PIDS=()
    fi
}
