#!/usr/bin/env bash
# Builds EasyFolder and runs every test against Azurite and the platform stand-in, which it starts and stops.
set -eu
cd "$(dirname "$0")"
. stubs/services.sh
timeout 1500 dotnet test tests/EasyFolder.Tests --no-build
