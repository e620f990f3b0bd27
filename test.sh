#!/usr/bin/env bash
# Installs what the build and the tests need (Debian packages), builds, and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"
PKGS="mono-complete libgdiplus iproute2 python3-pyftpdlib chrony"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $PKGS
fi
export PATH="$PWD/stubs:$PATH"
dotnet build src/AcProtocol.csproj
dotnet build example/Example.csproj
log=$(mktemp)
dotnet test tests/AcProtocol.Tests.csproj --blame-hang-timeout 5m --blame-hang-dump-type none | tee "$log"
summary=$(grep -E "(Passed|Failed)! " "$log" | tail -n 1)
rm -f "$log"
echo "$(echo "$summary" | sed -E 's/.*Passed: *([0-9]+).*/\1/') passed, $(echo "$summary" | sed -E 's/.*Failed: *([0-9]+).*/\1/') failed"
