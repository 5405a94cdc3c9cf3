#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb, native build tools), builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb gcc libsqlite3-dev ffmpeg libgtk-3-0; do dpkg -s "$p" >/dev/null 2>&1 || need+=("$p"); done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
# Native stand-ins (C), each folder under stubs/ with a build.sh builds its own.
for b in stubs/*/build.sh; do [ -f "$b" ] && bash "$b"; done
dotnet build Welteren.sln -nologo -v q -clp:ErrorsOnly
# WinForms needs a display: a virtual one.
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:99
fi
export MONO_IOMAP=all
# Mono's WinForms reads the desktop colours through GTK+ 2 unless the desktop is KDE; OpenCV (the Emgu.CV stand-in)
# loads GTK+ 3, and the two cannot share a process.
export DESKTOP_SESSION=kde
nuget=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
log=$(mktemp)
set +e
mono "$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none "$@" | tee "$log"
rc=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
rm -f "$log"
exit $rc
