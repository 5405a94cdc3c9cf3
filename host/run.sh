#!/usr/bin/env bash
# Starts the program: host VERB [ARGS...] (build first with ./test.sh or dotnet build Welteren.sln).
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
exec mono "$here/bin/Debug/net48/host.exe" "$@"
