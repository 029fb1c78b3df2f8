#!/usr/bin/env bash
# Build and test (as root): install what a new machine lacks, start the mail host, build, run the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

packages=(mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libmono-system-data4.0-cil
    ca-certificates-mono libgdiplus libsqlite3-0 xvfb xauth gcc python3)
missing=()
for package in "${packages[@]}"; do dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package"); done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

bash scripts/mailhost.sh

dotnet restore tests/ClearpostNative.Tests.csproj
set +e
# The window tests need a display: under xvfb-run when none is set.
run=(); [ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1600x1000x24")
"${run[@]}" dotnet test tests/ClearpostNative.Tests.csproj --no-restore 2>&1 | tee /tmp/clearpost-ci-test.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' /tmp/clearpost-ci-test.log | tail -1 || true)
if [ -n "$summary" ]; then
    failed=$(echo "$summary" | sed -E 's/Failed: +([0-9]+).*/\1/')
    passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+)/\1/')
    echo "$passed passed, $failed failed"
fi
exit "$status"
