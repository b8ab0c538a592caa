# Sourced by test.sh and start.sh from the repository's root: installs what EasyFolder needs (Mono, Azurite),
# builds the solution, and starts Azurite and the platform stand-in (stubs/PlatformWebServices) on 127.0.0.1.
# Both are stopped, and their data removed, when the calling script exits.
command -v mono-service >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete; }
[ -x stubs/node_modules/.bin/azurite-blob ] || (cd stubs && npm ci)
dotnet build EasyFolder.sln

stubs_dir=$(mktemp -d)
stubs_pids=""
trap 'kill $stubs_pids 2>/dev/null; wait $stubs_pids 2>/dev/null; rm -rf "$stubs_dir"' EXIT
wait_port() {
	for _ in $(seq 120); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.5; done
	echo "nothing answers on 127.0.0.1:$1" >&2; return 1
}
stubs/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --skipApiVersionCheck --disableTelemetry --silent \
	--location "$stubs_dir/azurite" > "$stubs_dir/azurite.log" 2>&1 &
stubs_pids="$!"
wait_port 10000
dotnet stubs/PlatformWebServices/bin/Debug/net10.0/PlatformWebServices.dll --urls http://127.0.0.1:5080 > "$stubs_dir/platform.log" 2>&1 &
stubs_pids="$stubs_pids $!"
wait_port 5080
