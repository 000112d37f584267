#!/usr/bin/env bash
# Builds every project of the solution and runs the tests under Mono (see README).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/native/libwin32stub.so stubs/native/win32stub.c
export MONO_IOMAP=all
export LD_PRELOAD="$PWD/stubs/native/libwin32stub.so"
xvfb-run -a dotnet test Launchers.slnx "$@"
