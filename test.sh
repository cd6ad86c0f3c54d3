#!/bin/bash
# Builds everything, starts the historian stand-in, runs the tests under Mono and Xvfb, and stops the stand-in.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build ElleLix.HistClient.sln -nologo -v q || exit 1
bash stubs/Historian/standin.sh start || exit 1
trap 'bash stubs/Historian/standin.sh stop' EXIT
export HISTCLIENT_STANDIN_DLL="$PWD/stubs/Historian/bin/Debug/net10.0/Historian.dll"
export MONO_IOMAP=all
xvfb-run -a dotnet test tests/ElleLix.HistClient.Database.Tests --no-build -nologo "$@"
