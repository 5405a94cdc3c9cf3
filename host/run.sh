#!/usr/bin/env bash
# Starts the program: host VERB [ARGS...] (build first with ./test.sh or dotnet build Welteren.sln).
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
export DESKTOP_SESSION=kde   # WinForms under Mono: no GTK+ 2 beside OpenCV's GTK+ 3
exec mono "$here/bin/Debug/net48/host.exe" "$@"
