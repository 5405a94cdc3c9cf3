#!/usr/bin/env bash
# Builds (if needed) and starts the Camera Offload Service stand-in: run.sh PORT STORAGE_FOLDER
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dll="$here/server/bin/Debug/net10.0/CameraOffloadServer.dll"
[ -f "$dll" ] || dotnet build "$here/server/CameraOffloadServer.csproj" -nologo -v q >/dev/null
exec dotnet "$dll" --urls "http://127.0.0.1:${1:-5100}" --root "${2:-/tmp/CameraOffloadStorage}"
