#!/usr/bin/env bash
# The one command that builds everything and runs all tests:
#   dotnet build Chronicles.slnx, dotnet test for each net10.0 test project under tests/,
#   then the launcher's net48 tests under Mono with Xvfb. Exits non-zero if anything fails.
set -uo pipefail
cd "$(dirname "$0")"
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
log=$(mktemp); trap 'rm -f "$log"' EXIT
failed=()

echo "=== dotnet build Chronicles.slnx"
dotnet build Chronicles.slnx || { echo "=== BUILD FAILED"; exit 1; }

for project in tests/*/*.csproj; do
  [ -e "$project" ] || continue
  [ "$project" = tests/Launcher.Tests/Launcher.Tests.csproj ] && continue
  echo "=== dotnet test $project"
  dotnet test "$project" 2>&1 | tee -a "$log" || failed+=("$project")
done

echo "=== Launcher tests (Mono, Xvfb)"
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
# A random first display number keeps clear of other Xvfb servers on the machine.
xvfb-run -a -n $((200 + RANDOM % 700)) -s "-screen 0 1280x1024x24" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Launcher.Tests/bin/Debug/net48/Launcher.Tests.dll -noshadow -parallel none 2>&1 | tee -a "$log" \
  || failed+=(tests/Launcher.Tests)

# Totals from dotnet test ("Failed: N, Passed: N") and xunit.console ("Total: N, Errors: N, Failed: N, Skipped: N").
passed=0 fails=0
while read -r p f; do passed=$((passed + p)); fails=$((fails + f)); done < <(
  sed -nE 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/\2 \1/p; s/.*Total: *([0-9]+), Errors: *([0-9]+), Failed: *([0-9]+), Skipped: *([0-9]+).*/\1 \2 \3 \4/p' "$log" |
  awk 'NF == 2 { print } NF == 4 { print $1 - $2 - $3 - $4, $2 + $3 }')
echo "==="
if [ ${#failed[@]} -gt 0 ]; then echo "FAILED: ${failed[*]}"; fi
echo "$passed passed, $fails failed"
[ ${#failed[@]} -eq 0 ]
