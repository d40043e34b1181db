#!/bin/bash
# Builds the stand-ins beside the program on non-Windows machines (called by both csproj files):
# libkernel32.so with its dllmap config, the game (Curio.exe and its web view) and the page-file
# registry step (pagefile-key.exe). Usage: build.sh OUTDIR
set -e
src="$(cd "$(dirname "$0")" && pwd)"
out="${1:?usage: build.sh OUTDIR}"
mkdir -p "$out"

# True when $1 is missing or older than $2.
stale() { [ ! -e "$1" ] || [ "$2" -nt "$1" ]; }

if stale "$out/libkernel32.so" "$src/kernel32.c"; then
    gcc -O2 -Wall -shared -fPIC "$src/kernel32.c" -o "$out/libkernel32.so" -lpthread
fi
if stale "$out/Curio.exe" "$src/curio.c"; then
    gcc -O2 -Wall "$src/curio.c" -o "$out/Curio.exe"
fi
if stale "$out/Vuplex WebView.vuplex.exe" "$out/Curio.exe"; then
    cp "$out/Curio.exe" "$out/Vuplex WebView.vuplex.exe"
fi
cp "$src/WelvoVex.exe.config" "$out/WelvoVex.exe.config"
if stale "$out/pagefile-key.exe" "$src/pagefile-key.cs"; then
    mcs -nologo -out:"$out/pagefile-key.exe" "$src/pagefile-key.cs"
fi
