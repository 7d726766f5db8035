#!/bin/bash
# Builds and starts the launcher. With no display it starts Xvfb on :99 (LAUNCHER_DISPLAY).
# LAUNCHER_SERVER_IP is the address the launcher talks to (default 127.0.0.1).
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build Launcher.csproj -nologo -v q
export LAUNCHER_SERVER_IP=${LAUNCHER_SERVER_IP:-127.0.0.1}
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${LAUNCHER_DISPLAY:-99}
    Xvfb "$DISPLAY" -screen 0 1280x900x24 >/dev/null 2>&1 &
    sleep 1
    echo "Xvfb on DISPLAY=$DISPLAY"
fi
exec mono bin/Debug/net48/CS15Launcher.exe "$@"
