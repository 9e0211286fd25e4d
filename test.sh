#!/usr/bin/env bash
# Builds the solution, starts the SQL Server stand-in on a fresh database file loaded with the schema,
# runs the test suite under Mono, and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MCMS.slnx -c Release -nologo -v q
[ -f tests/BLL.Tests/BLL.Tests.csproj ] || { echo "no test project yet: build only"; exit 0; }
port=${MCMS_SQL_PORT:-14333}
sed -i "s/127\.0\.0\.1,[0-9]*/127.0.0.1,$port/" tests/BLL.Tests/bin/Release/net48/BLL.Tests.dll.config tests/BLL.Tests/bin/Release/net48/Web.config
work=$(mktemp -d)
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll "$port" "$work/mcms.db" src/MCMS.BOL/Database/Schema.sql > "$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
    grep -q "listening" "$work/server.log" && break
    kill -0 $server 2>/dev/null || { cat "$work/server.log"; exit 1; }
    sleep 1
done
grep -q "listening" "$work/server.log" || { cat "$work/server.log"; exit 1; }
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/BLL.Tests/bin/Release/net48/BLL.Tests.dll \
    | tee "$work/tests.log" || status=$?
# The closing line in the plain form: N passed, N failed, N skipped.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$work/tests.log" \
    | awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit $status
