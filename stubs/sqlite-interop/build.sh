#!/usr/bin/env bash
# Builds the stand-in for System.Data.SQLite 1.0.111's native engine SQLite.Interop.dll (served for x86-64 only) over
# Debian's libsqlite3 into bin/SQLite.Interop.dll, when the replacement engine is chosen: on aarch64 always, elsewhere
# with SQLITE_INTEROP=replacement. build/parts/sqlite.props then puts it in the outputs in place of the package's.
# On x86-64 without the setting it does nothing (the package's own engine stays in use).
set -euo pipefail
cd "$(dirname "$0")"
if [ "$(uname -m)" != aarch64 ] && [ "${SQLITE_INTEROP:-}" != replacement ]; then exit 0; fi
mkdir -p bin
gcc -shared -fPIC -O1 -g -Wall -Wno-unused-parameter -fvisibility=hidden -Wl,--no-as-needed \
    -o bin/SQLite.Interop.dll interop.c -lsqlite3
