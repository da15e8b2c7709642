#!/usr/bin/env bash
# The README's test command: installs and starts the test servers and the AI stand-in on
# 127.0.0.1, builds the solution, runs every test project, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)

cleanup() {
    [ -n "${stub_pid:-}" ] && kill "$stub_pid" 2>/dev/null || true
    [ -x tests/servers/down.sh ] && bash tests/servers/down.sh || true
}
trap cleanup EXIT

[ -f tests/servers/up.sh ] && bash tests/servers/up.sh

if [ -f stubs/AiStub/AiStub.csproj ]; then
    dotnet build stubs/AiStub/AiStub.csproj -c Release -v q -nologo
    dotnet stubs/AiStub/bin/Release/net10.0/AiStub.dll --urls http://127.0.0.1:5055 > /tmp/osviewer-aistub.log 2>&1 &
    stub_pid=$!
fi

dotnet build OSViewer.sln -v q -nologo
# SSDP discovery is multicast: it runs only inside the network namespace up.sh made.
dotnet test OSViewer.sln --no-build -v q -nologo --filter "Category!=DlnaDiscovery"
if [ -f tests/OSViewer.Remote.Tests/OSViewer.Remote.Tests.csproj ]; then
    ip netns exec osvtest-dlna dotnet test tests/OSViewer.Remote.Tests --no-build -v q -nologo --filter "Category=DlnaDiscovery"
fi
