#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
log=$(mktemp)
dotnet test -nologo tests/BioAcceso.Tests | tee "$log"
# the closing line in the plain form: N passed, N failed
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$log" | tail -n 1
