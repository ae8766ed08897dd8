#!/bin/bash
# The README's test command: starts the service with ../start.sh, runs the xunit tests under Mono,
# stops the service and exits non-zero when a test fails.
cd "$(dirname "$0")/.."
./start.sh > .start.log 2>&1 &
START=$!
trap 'kill $START 2>/dev/null; wait $START' EXIT
for i in $(seq 300); do
  curl -sf -o /dev/null http://127.0.0.1:8080/assetwebservice.asmx?wsdl && break
  kill -0 $START 2>/dev/null || { cat .start.log; exit 1; }
  sleep 1
done
dotnet build tests/AssetWebService.Tests.csproj -nologo -v q || exit 1
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net481/xunit.console.exe tests/bin/AssetWebService.Tests.dll -noshadow | tee .run-tests.log
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' .run-tests.log |
  { read total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
exit $status
