#!/bin/bash
# Builds the launcher, the stand-ins and the tests, then runs every test (NUnit under Mono, on Xvfb).
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
for p in Launcher.csproj stubs/server/StubServer.csproj stubs/game/hl.csproj tests/Tests.csproj; do dotnet build "$p" -nologo -v q; done
runner=$(ls -d ~/.nuget/packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe)
scratch=$(mktemp -d)
# %APPDATA% (XDG_CONFIG_HOME under Mono), %TEMP% and HOME (Mono keeps the file dialog's recent files in
# ~/.mono) go to a scratch folder; dotnet, which the start command runs, keeps its own home and packages.
export DOTNET_CLI_HOME=$HOME NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
export HOME=$scratch/home XDG_CONFIG_HOME=$scratch/config TMPDIR=$scratch/tmp MONO_IOMAP=all
mkdir -p "$HOME" "$XDG_CONFIG_HOME" "$TMPDIR"
status=0
xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/Debug/net48/Tests.dll --inprocess --noresult --work="$scratch" "$@" || status=$?
# Ends what the run started (the stand-ins, the game stand-in) and drops its scratch folder.
pkill -f -- "$scratch" || true
rm -rf "$scratch"
exit $status
