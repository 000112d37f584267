#!/usr/bin/env bash
# Builds every project of the solution and runs the tests under Mono (see README). As root, the tests
# run in a network namespace of their own with only loopback, so nothing a program falls back to by
# itself (fixed hosts and addresses in the code) can be reached.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/native/libwin32stub.so stubs/native/win32stub.c
# The real PowerShell (a .NET tool) for the launcher's updater, unless one is on PATH.
if ! command -v pwsh >/dev/null; then
  [ -x .tools/pwsh/pwsh ] || dotnet tool install --tool-path .tools/pwsh PowerShell --version 7.6.10
  export PWSH="$PWD/.tools/pwsh/pwsh"
fi
dotnet build Launchers.slnx
export MONO_IOMAP=all
export LD_PRELOAD="$PWD/stubs/native/libwin32stub.so"
if [ "$(id -u)" = 0 ] && unshare -n true 2>/dev/null; then
  exec unshare -n bash -c 'ip link set lo up && exec xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test Launchers.slnx --no-build "$@"' test "$@"
fi
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test Launchers.slnx --no-build "$@"
