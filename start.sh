#!/usr/bin/env bash
# Builds EvidenceTool and starts it under Mono (arguments are passed on: a config file, or
# --demo [excel.xlsx]). Starts Xvfb first when no display is set, wide enough that a browser at
# the left leaves the centred tool free.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q -clp:ErrorsOnly
# Windows' font "Meiryo UI" stands for Noto Sans CJK JP (stubs/fonts.conf).
export FONTCONFIG_FILE="$PWD/stubs/fonts.conf"
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 2560x1440x24 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
fi
exec mono src/bin/Debug/net48/EvidenceTool.exe "$@"
