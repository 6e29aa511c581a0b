#!/usr/bin/env bash
# Builds every project of the repo and runs the tests under Mono and Xvfb.
# Its last line is "N passed, N failed"; it exits non-zero when the build or a test fails.
set -u
cd "$(dirname "$0")"
root=$(pwd)
shopt -s nullglob

for project in src/SelviFen.csproj stubs/*/*.csproj examples/*/*.csproj tests/*.csproj; do
    if ! dotnet build "$project" -nologo -v q; then
        echo "build failed: $project"
        echo "0 passed, 0 failed"
        exit 1
    fi
done

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
# The tests write into the user's temp and profile folders: give them folders of their own.
sandbox=$(mktemp -d)
mkdir -p "$sandbox/home" "$sandbox/tmp"
HOME="$sandbox/home" TMPDIR="$sandbox/tmp" PATH="$root/stubs:$PATH" MONO_IOMAP=all xvfb-run -a \
    mono "$runner" tests/bin/Debug/net48/SelviFen.Tests.dll -parallel none 2>&1 | tee "$log"
status=${PIPESTATUS[0]}

summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -n 1)
rm -rf "$log" "$sandbox"
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then
    echo "0 passed, 0 failed"
    exit 1
fi
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]
