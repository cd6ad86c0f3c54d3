#!/bin/bash
# Builds everything, makes sure Mono trusts the historian stand-in's certificate, and runs the tests under Mono and
# Xvfb. Each test class starts its own stand-in instance (stubs/Historian) on free ports and stops it.
set -uo pipefail
cd "$(dirname "$0")"
export HOME="${HOME:-$(getent passwd "$(id -u)" | cut -d: -f6)}"
dotnet build ElleLix.HistClient.sln -nologo -v q || exit 1
export HISTCLIENT_STANDIN_STATE=$(mktemp -d)
bash stubs/Historian/standin.sh start --tds-port $((20000 + RANDOM % 10000)) --http-port $((30000 + RANDOM % 10000)) || exit 1
bash stubs/Historian/standin.sh stop
export HISTCLIENT_STANDIN_DLL="$PWD/stubs/Historian/bin/Debug/net10.0/Historian.dll"
export MONO_IOMAP=all
xvfb-run -a dotnet test tests/ElleLix.HistClient.Database.Tests --no-build -nologo "$@"
