#!/usr/bin/env bash
# Builds, starts the stand-ins and the app behind nginx, prints the app's URL and stays in the
# foreground until stopped (Ctrl+C); the app's output is in .run/app.log.
set -euo pipefail
source "$(dirname "$0")/services.sh"
start_services "$ROOT/stubs/seed.json" "$ROOT/.run/app.log"
echo "http://127.0.0.1:8080"
wait
