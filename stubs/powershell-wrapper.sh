#!/bin/sh
# Wrapper that the start command and tests put in the launcher's folder under the exact file name
# "System32\WindowsPowerShell\v1.0\powershell.exe" (the path src/Launcher.cs builds under Mono,
# where the Windows folder is ""): it runs the real PowerShell (pwsh, the NuGet .NET tool) with the
# launcher's arguments. PWSH names pwsh when it is not on PATH.
exec "${PWSH:-pwsh}" "$@"
