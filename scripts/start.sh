#!/usr/bin/env bash
# Starts ClearPost Native: the local mail host (as root), a build, then the program, under
# xvfb-run when no display is set.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mailhost.sh
dotnet build src/ClearpostNative.csproj -nologo -v quiet
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono ClearpostNative.exe; fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono ClearpostNative.exe
