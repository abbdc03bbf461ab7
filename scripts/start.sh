#!/usr/bin/env bash
# Builds, starts the stand-ins and the app behind nginx, prints the app's URL and stays in the
# foreground until stopped (Ctrl+C); the app's output is in .run/app.log.
set -euo pipefail
source "$(dirname "$0")/services.sh"
start_services "$ROOT/stubs/seed.json" "$ROOT/.run/app.log"
# The SharePoint stand-in holds the sites the seed names: like real sites, their folders must exist.
for url in $(grep -o 'https://[a-z0-9.-]*\.sharepoint\.com[^"]*' "$ROOT/stubs/seed.json" | sort -u); do
    mkdir -p "$SHAREPOINT_STANDIN_ROOT/${url#https://}"
done
echo "http://127.0.0.1:8080"
wait
