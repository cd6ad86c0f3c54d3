#!/bin/bash
# Starts or stops the historian stand-in (stubs/Historian) in the background, for test.sh, example/run.sh and .ci/run.
#   standin.sh start [stand-in options]   builds it if needed, starts it, waits until it listens, trusts its certificate
#   standin.sh stop
set -euo pipefail
PATH="$PATH:/usr/sbin:/sbin"
export HOME="${HOME:-$(getent passwd "$(id -u)" | cut -d: -f6)}"
here="$(cd "$(dirname "$0")" && pwd)"
state="${HISTCLIENT_STANDIN_STATE:-/tmp/histclient-standin}"
dll="$here/bin/Debug/net10.0/Historian.dll"
certdir="${HOME}/.histclient-standin"
case "${1:-}" in
start)
    shift
    [ -f "$dll" ] || dotnet build "$here/Historian.csproj" -nologo -v q
    mkdir -p "$state"
    dotnet "$dll" --cert-dir "$certdir" "$@" > "$state/standin.log" 2>&1 &
    echo $! > "$state/standin.pid"
    for _ in $(seq 1 100); do
        grep -q "listening" "$state/standin.log" 2>/dev/null && break
        sleep 0.2
    done
    grep -q "listening" "$state/standin.log" || { cat "$state/standin.log"; exit 1; }
    # Mono trusts the stand-in's localhost certificate through Debian's store (ca-certificates-mono syncs it).
    trusted=/usr/local/share/ca-certificates/histclient-standin.crt
    if ! cmp -s "$certdir/localhost.crt" "$trusted"; then
        cp "$certdir/localhost.crt" "$trusted"
        update-ca-certificates > /dev/null 2>&1
    fi
    ;;
stop)
    if [ -f "$state/standin.pid" ]; then
        kill "$(cat "$state/standin.pid")" 2>/dev/null || true
        rm -f "$state/standin.pid"
    fi
    ;;
*)
    echo "usage: $0 start [options] | stop" >&2
    exit 2
    ;;
esac
