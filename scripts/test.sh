#!/usr/bin/env bash
# Builds everything, starts the stand-ins and the app with the tests' own seed, runs all tests,
# stops what it started and ends with the line "N passed, N failed".
set -uo pipefail
source "$(dirname "$0")/services.sh"
cd "$ROOT"
export SHAREPOINT_STANDIN_ROOT=$(mktemp -d)
export APP_LOG=$ROOT/.run/test-app.log
export DORDEVIO_ROOT=$ROOT
mkdir -p .run
settings=src/App_Data/Settings/Settings.json
cp "$settings" .run/Settings.json.saved
restore() { cp .run/Settings.json.saved "$settings"; rm -rf "$SHAREPOINT_STANDIN_ROOT"; stop_services; }

set -e
start_services "$ROOT/tests/seed.json" "$APP_LOG"
trap restore EXIT
dotnet build tests/DordeVio.Tests/DordeVio.Tests.csproj -nologo -v q -o .run/tests
set +e
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" .run/tests/DordeVio.Tests.dll -noshadow -parallel none 2>&1 | tee .run/tests.out
summary=$(grep -E "Total: [0-9]+" .run/tests.out | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<< "$summary")
failed=$(( ${failed:-0} + ${errors:-1} ))
passed=$(( ${total:-0} - failed - ${skipped:-0} ))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "${total:-0}" -gt 0 ]
