#!/bin/bash
# Builds, starts the historian stand-in, runs the example against it under Mono and Xvfb, and stops the stand-in.
#   bash example/run.sh sql | sqlhttp | rest | cloud | dialog
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ElleLix.HistClient.sln -nologo -v q > /dev/null || exit 1
bash stubs/Historian/standin.sh start || exit 1
trap 'bash stubs/Historian/standin.sh stop' EXIT
export MONO_IOMAP=all
exe=example/bin/Debug/net48/Example.exe
period="ReactorTemp 2026-12-01T06:00:00Z 2026-12-01T07:00:00Z"
case "${1:-sql}" in
sql)  xvfb-run -a mono "$exe" sql localhost,14330 histuser Hist-Pass1 $period ;;
sqlhttp) xvfb-run -a mono "$exe" sqlhttp http://localhost:8580 histuser Hist-Pass1 $period ;;
rest) xvfb-run -a mono "$exe" rest http://localhost:8580 $period ;;
cloud) xvfb-run -a mono "$exe" cloud http://127.0.0.1:8580/tenant.com $period ;;  # ".com" in the path: the cloud sign-in
dialog) xvfb-run -a mono "$exe" dialog ;;
*)    echo "usage: $0 sql|sqlhttp|rest|cloud|dialog" >&2; exit 2 ;;
esac
