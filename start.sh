#!/usr/bin/env bash
# Starts EasyFolder: builds it, installs what is missing, starts Azurite and the platform stand-in on 127.0.0.1, then
# the service under mono-service, in the foreground, from its folder, until it is stopped; the stand-ins stop after it.
set -eu
cd "$(dirname "$0")"
. stubs/services.sh
service="$PWD/004_EasyfolderService/bin/Debug/net48"
echo "EasyFolder service in $service (its pid: $service/EasyfolderService.lock)"
mono-service -d:"$service" -l:"$service/EasyfolderService.lock" --no-daemon EasyfolderService.exe
