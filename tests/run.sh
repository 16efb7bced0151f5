#!/usr/bin/env bash
# The test command: builds the stand-ins and the program, then runs the xunit tests under Mono and
# Xvfb with the stand-in library loaded as stubs/start.sh loads it; ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh || exit 1
out=$PWD/stubs/out
printf '<RunSettings><RunConfiguration><EnvironmentVariables><LD_LIBRARY_PATH>%s</LD_LIBRARY_PATH><LD_PRELOAD>%s</LD_PRELOAD></EnvironmentVariables></RunConfiguration></RunSettings>\n' "$out" "$out/libkernel32.so" > "$out/testy.runsettings"
xvfb-run -a dotnet test tests/LicznikMigawki.Tests.csproj -s "$out/testy.runsettings" "$@" 2>&1 | tee "$out/testy.log"
rc=${PIPESTATUS[0]}
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$out/testy.log" | tail -1)
[ -n "$summary" ] && echo "$summary" | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/tests: \2 passed, \1 failed/'
exit "$rc"
