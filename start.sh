#!/usr/bin/env bash
# Starts EasyFolder: builds it, installs what is missing, starts Azurite and the platform stand-in on 127.0.0.1, then
# the service under mono-service, in the foreground, from its folder, until it is stopped; the stand-ins stop after it.
set -eu
cd "$(dirname "$0")"
. stubs/services.sh
service="$PWD/AlraNia.EasyfolderService/bin/Debug/net48"
lock="$service/EasyfolderService.lock"
echo "EasyFolder service in $service (its pid: $lock)"
# A service that died leaves its lock file behind, and mono-service will not start on it: remove it when no process
# with the pid that it holds is running.
if [ -f "$lock" ] && ! ps -p "$(cat "$lock")" > /dev/null 2>&1; then
    echo "Removing the lock file of a service that is no longer running (pid $(cat "$lock"))"
    rm -f "$lock"
fi
mono-service -d:"$service" -l:"$lock" --no-daemon EasyfolderService.exe
