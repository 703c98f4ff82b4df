#!/usr/bin/env bash
# Starts the add-in as Outlook would, against the server stand-in on this machine:
#   bash example/run.sh [--version 920RU5|915SP1|910SP3] [--login] [--busy "START|END"]... [--no-url] [Example options...]
# --login starts the server so that it asks for sign-in, --busy with every room taken for that time;
# --no-url leaves RsBaseURL out of the settings.
set -euo pipefail
cd "$(dirname "$0")/.."
version=920RU5; server_args=(); url=1; port=${PORT:-8642}
while [ $# -gt 0 ]; do
  case "$1" in
    --version) version=$2; shift 2 ;;
    --login) server_args+=(--login); shift ;;
    --busy) server_args+=(--busy "$2"); shift 2 ;;
    --no-url) url=; shift ;;
    *) break ;;
  esac
done
dotnet build -nologo -v q example/Example.csproj >/dev/null
dotnet build -nologo -v q stubs/server/Server.csproj >/dev/null
# The add-in's settings, in Mono's registry, pointing at the server stand-in on this machine.
reg=$(mktemp -d)
mkdir -p "$reg/LocalMachine/software/alvavex/briravex"
{
  echo "<values>"
  echo "<value name=\"Version\" type=\"string\">$version</value>"
  [ -n "$url" ] && echo "<value name=\"RsBaseURL\" type=\"string\">http://127.0.0.1:$port/rs/</value>"
  echo "<value name=\"RsAttendeeName\" type=\"string\">Resource Scheduler</value>"
  echo "<value name=\"RequestTimeout\" type=\"string\">15000</value>"
  echo "<value name=\"ReAuthTimeout\" type=\"string\">15000</value>"
  echo "</values>"
} > "$reg/LocalMachine/software/alvavex/briravex/values.xml"
mono stubs/server/bin/Debug/net48/BriravexServer.exe --port "$port" "${server_args[@]}" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$reg"' EXIT
sleep 1
MONO_REGISTRY_PATH=$reg MONO_BROWSER_ENGINE=webkit xvfb-run -a mono example/bin/Debug/net48/Example.exe "$@"
