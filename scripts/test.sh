#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet test -nologo tests/BioAcceso.Tests
