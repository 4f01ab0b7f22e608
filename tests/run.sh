#!/usr/bin/env bash
# Runs the xunit tests under mono and ends with the line "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/CaltaLio.Tests/bin/Release/net48
export MONO_IOMAP=all
mono "$runner" "$out/CaltaLio.Tests.dll" -noshadow -parallel none -xml /tmp/caltalio-tests.xml | tee /tmp/caltalio-tests.log
rc=$?
total=$(grep -o 'total="[0-9]*"' /tmp/caltalio-tests.xml | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' /tmp/caltalio-tests.xml | head -1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' /tmp/caltalio-tests.xml | head -1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' /tmp/caltalio-tests.xml | head -1 | grep -o '[0-9]*')
total=${total:-0}; failed=$(( ${failed:-0} + ${errors:-0} )); skipped=${skipped:-0}
echo "$(( total - failed - skipped )) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
