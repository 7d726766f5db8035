#!/bin/bash
# Installs what building, testing and running the launcher need on a Debian machine
# that already has the .NET SDK: Mono (runs the net48 exe), Xvfb (a display when there
# is none), a CJK font, bsdtar (the KZ map pack's unzip, see stubs/cmd.exe) and xdotool
# (a test presses the update offer of a second launcher process).
set -e
need=""
for p in mono-devel xvfb xauth fonts-wqy-microhei libarchive-tools xdotool procps; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
    $SUDO apt-get update -q
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q --no-install-recommends $need
fi
