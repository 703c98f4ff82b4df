#!/usr/bin/env bash
# Builds the add-in, its stand-ins and the tests, then runs the tests under Mono and Xvfb against
# the server stand-in on this machine:  bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8643}
dotnet build -nologo -v q tests/TalviVo.Tests.csproj
dotnet build -nologo -v q stubs/server/Server.csproj
reg=$(mktemp -d)
mkdir -p "$reg/LocalMachine/software/alvavex/briravex"
cat > "$reg/LocalMachine/software/alvavex/briravex/values.xml" <<XML
<values>
<value name="RsBaseURL" type="string">http://127.0.0.1:$port/rs/</value>
<value name="RsAttendeeName" type="string">Resource Scheduler</value>
<value name="RequestTimeout" type="string">10000</value>
<value name="ReAuthTimeout" type="string">3000</value>
</values>
XML
mono stubs/server/bin/Debug/net48/BriravexServer.exe --port "$port" > "$reg/server.log" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$reg"' EXIT
sleep 1
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)
set +e
MONO_REGISTRY_PATH=$reg MONO_BROWSER_ENGINE=webkit TALVIVO_SERVER_LOG=$reg/server.log xvfb-run -a mono "$runner" tests/bin/Debug/net48/TalviVo.Tests.dll -noshadow | tee "$reg/tests.log"
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" "$reg/tests.log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
echo "$((total - failed)) passed, $((failed + errors)) failed"
exit $rc
