#!/usr/bin/env bash
# Starts the program on this (non-Windows) machine with its stand-ins: builds it, starts the
# fenrera.org stand-in on 127.0.0.1 (port FENRERA_PORT, 8765 by default), puts the page-file
# registry key in Mono's registry, and runs WelvoVex.exe under Xvfb pointed at the stand-in by
# WELVOVEX_API_BASE. Arguments go to the program (a game exe, or --autostart).
set -e
cd "$(dirname "$0")/.."
out=src/bin/Debug/net48
port=${FENRERA_PORT:-8765}
dotnet build src/WelvoVex.csproj -v q -nologo
python3 stubs/fenrera.py "$port" "${TMPDIR:-/tmp}/fenrera-reports" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
mono "$out/pagefile-key.exe"
WELVOVEX_API_BASE="http://127.0.0.1:$port" xvfb-run -a mono "$out/WelvoVex.exe" "$@"
