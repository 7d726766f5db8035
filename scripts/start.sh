#!/bin/bash
# Builds and starts the launcher with its stand-ins (see README):
# - stubs/server, the web API, files and game servers, at LAUNCHER_SERVER_IP (default 127.0.0.1);
#   it is left running when the launcher exits (a self-update restarts the launcher), and
#   LAUNCHER_STUB=0 starts none;
# - a game folder (LAUNCHER_GAME_DIR, default ~/CS1.5) holding stubs/game's hl.exe, which the
#   launcher finds as the folder picked last time; stubs/cmd.exe on PATH unpacks the map pack.
# With no display it starts Xvfb on :99 (LAUNCHER_DISPLAY).
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
for p in Launcher.csproj stubs/server/StubServer.csproj stubs/game/hl.csproj; do dotnet build "$p" -nologo -v q; done
export LAUNCHER_SERVER_IP=${LAUNCHER_SERVER_IP:-127.0.0.1}
export MONO_IOMAP=all
export PATH="$PWD/stubs:$PATH"
up() { (exec 3<>"/dev/tcp/$LAUNCHER_SERVER_IP/80") 2>/dev/null; }
if [ "${LAUNCHER_STUB:-1}" != 0 ] && ! up; then
    setsid mono stubs/server/bin/Debug/net48/StubServer.exe > "${TMPDIR:-/tmp}/stub-$LAUNCHER_SERVER_IP.log" 2>&1 &
    echo "stand-in server at $LAUNCHER_SERVER_IP, pid $!"
    for i in $(seq 50); do up && break; sleep 0.2; done
fi
game=${LAUNCHER_GAME_DIR:-$HOME/CS1.5}
mkdir -p "$game/cstrike/maps"
[ -f "$game/cstrike/liblist.gam" ] || printf 'game "Counter-Strike"\n' > "$game/cstrike/liblist.gam"
cp stubs/game/bin/Debug/net48/hl.exe "$game/hl.exe"
appdata=${XDG_CONFIG_HOME:-$HOME/.config}
mkdir -p "$appdata"
[ -f "$appdata/cs15_last_dir.txt" ] || echo "$game" > "$appdata/cs15_last_dir.txt"
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${LAUNCHER_DISPLAY:-99}
    Xvfb "$DISPLAY" -screen 0 1280x900x24 >/dev/null 2>&1 &
    sleep 1
    echo "Xvfb on DISPLAY=$DISPLAY"
fi
exec mono bin/Debug/net48/CS15Launcher.exe "$@"
