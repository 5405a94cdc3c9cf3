#!/usr/bin/env bash
# Starts the program: host VERB [ARGS...] (build first with ./test.sh or dotnet build Welteren.sln).
here="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all
export DESKTOP_SESSION=kde   # WinForms under Mono: no GTK+ 2 beside OpenCV's GTK+ 3
# The application's settings, where the installer puts them (LocalApplicationData): the shipped plain ones when missing.
settings="${XDG_DATA_HOME:-$HOME/.local/share}/Brimerel Scientific Nanomin"
[ -f "$settings/appsettings.json" ] || { mkdir -p "$settings" && cp "$here/appsettings.json" "$settings/"; }
exec mono "$here/bin/Debug/net48/host.exe" "$@"
