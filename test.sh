#!/usr/bin/env bash
# Builds every part and runs all tests under Mono (with a virtual display for the window tests).
# Prints the outcome as "N passed, N failed" and exits non-zero on any failure.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Calmelia.Velbelix.slnx -c Release -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/bin/Release/net48/Calmelia.Velbelix.Tests.dll -noshadow -parallel none -xml tests/bin/results.xml "$@"
status=$?
total=$(grep -o 'total="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' tests/bin/results.xml | head -1 | grep -o '[0-9]*')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
