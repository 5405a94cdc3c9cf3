#!/usr/bin/env bash
# Builds the native stand-ins for Rendario.CrashHandler.Native.dll and Rendario.GenerateNativeExceptions.dll into
# bin/ (build/parts/010.props copies them, with Core.Shared.dll.config, beside Core.Shared.dll).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O1 -g -Wall -o bin/libRendarioCrashHandlerNative.so crashhandler.c -ldl -lpthread
gcc -shared -fPIC -O1 -g -Wall -o bin/libRendarioGenerateNativeExceptions.so generatenativeexceptions.c -lpthread
