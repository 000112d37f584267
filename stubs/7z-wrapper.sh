#!/bin/sh
# Wrapper that the start commands and tests copy to AutoPatch\7z\7z.exe in a game folder: it hands
# play.exe's 7-Zip calls to Debian's real 7z (p7zip-full), turning the Windows path separators in
# the arguments into "/".
for arg in "$@"; do
  set -- "$@" "$(printf '%s' "$arg" | tr '\\' '/')"
  shift
done
exec 7z "$@"
