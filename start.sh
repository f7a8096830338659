#!/usr/bin/env bash
# Builds EvidenceTool and starts it under Mono (arguments are passed on: a config file, or
# --demo [excel.xlsx]). Starts Xvfb first when no display is set.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q -clp:ErrorsOnly
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
fi
exec mono src/bin/Debug/net48/EvidenceTool.exe "$@"
