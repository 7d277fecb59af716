#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds everything and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth sip-tester; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build tests/FentaNor.Tests -nologo -v q
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
export MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled
export FENTANOR_DATA=$(mktemp -d)
# the window checks for updates when it opens: never at the address in the code, only at this closed port
export FENTANOR_UPDATE_FEED=http://127.0.0.1:9/
out=$(mktemp)
set +e
xvfb-run -a mono "$runner" tests/FentaNor.Tests/bin/Debug/net48/FentaNor.Tests.dll -noshadow -parallel none 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
set -e
total=$(grep -oE 'Total: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+' || echo 0)
failed=$(grep -oE 'Failed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+' || echo 0)
errors=$(grep -oE 'Errors: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+' || echo 0)
echo "$((total - failed)) passed, $((failed + errors)) failed"
exit "$rc"
