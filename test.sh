#!/usr/bin/env bash
# Builds every project of the solution and runs the tests under Mono (see README).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/native/libwin32stub.so stubs/native/win32stub.c
# The real PowerShell (a .NET tool) for the launcher's updater, unless one is on PATH.
if ! command -v pwsh >/dev/null; then
  [ -x .tools/pwsh/pwsh ] || dotnet tool install --tool-path .tools/pwsh PowerShell --version 7.6.10
  export PWSH="$PWD/.tools/pwsh/pwsh"
fi
export MONO_IOMAP=all
export LD_PRELOAD="$PWD/stubs/native/libwin32stub.so"
xvfb-run -a dotnet test Launchers.slnx "$@"
