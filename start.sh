#!/usr/bin/env bash
# Starts PriviRo: the app in the Android host, pointed at the fire cloud stand-in on 127.0.0.1.
# The cloud is started when it isn't already running and keeps running after the app quits, as a cloud does,
# so a second start resumes the session (stop it with: pkill -f CloudServer.dll).
# Intent extras (as from a notification) may follow as name=value, e.g. ./start.sh systemId=101 eventClass=Maintenance
set -euo pipefail
cd "$(dirname "$0")"
PORT="${PRIVIRO_PORT:-5055}"
export PRIVIRO_CLOUD_URL="http://127.0.0.1:$PORT"
export PRIVIRO_DATA_DIR="${PRIVIRO_DATA_DIR:-$PWD/.appdata}"
up() { (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }
dotnet build stubs/AndroidHost/AndroidHost.csproj -v q -nologo >&2
if ! up; then
	dotnet build stubs/CloudServer/CloudServer.csproj -v q -nologo >&2
	nohup dotnet stubs/CloudServer/bin/Debug/net10.0/CloudServer.dll "$PORT" >/dev/null 2>&1 &
	for i in $(seq 50); do up && break; sleep 0.2; done
fi
dotnet stubs/AndroidHost/bin/Debug/net10.0/AndroidHost.dll "$@"
