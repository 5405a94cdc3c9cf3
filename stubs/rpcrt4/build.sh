#!/usr/bin/env bash
# Builds the native stand-in for Windows' rpcrt4.dll into bin/librpcrt4.so (Mono finds it beside the assemblies
# under that name; build/parts/018.props copies it).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O1 -Wall -o bin/librpcrt4.so rpcrt4.c -lpthread
