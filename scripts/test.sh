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
xunit() { mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" .run/tests/DordeVio.Tests.dll -noshadow -parallel none "$@" 2>&1; }
# AzureADTests read appSettings, which Mono's WebConfigurationManager no longer gives in xunit's
# app domain once another test has touched HttpRuntime: they run on their own first.
xunit -class DordeVio.Tests.AzureADTests > .run/tests.out; first=$?
xunit -noclass DordeVio.Tests.AzureADTests >> .run/tests.out; second=$?
cat .run/tests.out
sum() { grep -oE "$1: [0-9]+" .run/tests.out | awk '{ n += $2 } END { print n + 0 }'; }
total=$(sum Total)
failed=$(( $(sum Failed) + $(sum Errors) ))
passed=$(( total - failed - $(sum Skipped) ))
# A runner that failed without counting a failure (it crashed, say) still fails the run.
if [ "$failed" -eq 0 ] && [ $(( first + second )) -ne 0 ]; then failed=1; fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
