#!/usr/bin/env bash
# Builds the native stand-in for rpcrt4.dll (UuidCreateSequential) into bin/ (build/parts/022.props copies it,
# with Welteren.dll.config, beside Welteren.dll).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O1 -g -Wall -o bin/librpcrt4.so rpcrt4.c -lpthread
