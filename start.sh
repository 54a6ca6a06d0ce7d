#!/bin/bash
# Starts NorneVik as a user would meet it, on this Linux machine: Wine (in Xvfb) stands in for the
# Windows host, stubs/ServiceStub for the service, stubs/browser for the web browser.
#   ./start.sh [NorneVik arguments]
# Environment: NORNEVIK_PORT (service stand-in port, default 5080), NORNEVIK_RUN (working folder,
# default ~/.nornevik-run: the published app, the Wine prefix, the service state, the logs),
# NORNEVIK_SERVICE_ARGS (extra service stand-in options, e.g. "--min-version 9.9.9").
# It stops what it started when NorneVik exits.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
PORT=${NORNEVIK_PORT:-5080}
RUN=${NORNEVIK_RUN:-$HOME/.nornevik-run}
SERVICE="http://127.0.0.1:$PORT/"
mkdir -p "$RUN/logs"
PIDS=()
cleanup() { for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT

# What the host replacement needs (Debian packages).
missing=()
for pair in flock:util-linux wine:wine Xvfb:xvfb pulseaudio:pulseaudio pactl:pulseaudio-utils xdotool:xdotool import:imagemagick; do
    command -v "${pair%%:*}" >/dev/null || missing+=("${pair#*:}")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

# The program, published for Windows with the service stand-in's address built in.
RID=win-x64; [ "$(uname -m)" = aarch64 ] && RID=win-arm64
# Two starts at once would share src/obj: the lock takes them in turn.
flock "${TMPDIR:-/tmp}/nornevik-build.lock" dotnet publish "$ROOT/src/NorneVik.csproj" -c Release -r "$RID" --self-contained true -nologo -v q \
    -p:ServerUrl="$SERVICE" -p:UpdateFeedUrl="${SERVICE}downloads/win/" -o "$RUN/app"

# The service stand-in.
flock "${TMPDIR:-/tmp}/nornevik-build.lock" dotnet build "$ROOT/stubs/ServiceStub" -c Release -nologo -v q -o "$RUN/service" >/dev/null
# shellcheck disable=SC2086
dotnet "$RUN/service/ServiceStub.dll" --urls "http://127.0.0.1:$PORT" --state "$RUN/service.json" \
    ${NORNEVIK_SERVICE_ARGS:-} >"$RUN/logs/service.log" 2>&1 &
PIDS+=($!)
for _ in $(seq 50); do curl -s -o /dev/null "$SERVICE" && break; sleep 0.2; done

# A display: the one given, else a new Xvfb.
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    Xvfb "$DISPLAY" -screen 0 1600x1000x24 >"$RUN/logs/xvfb.log" 2>&1 &
    PIDS+=($!)
    sleep 1
fi

# A sound server with a null sink, whose monitor is the microphone (paplay into it to speak).
if ! pactl info >/dev/null 2>&1; then
    pulseaudio --start --exit-idle-time=-1 >"$RUN/logs/pulse.log" 2>&1 || pulseaudio -D --system=false
    sleep 1
    PIDS+=($(pgrep -x pulseaudio | head -1))
fi
pactl list short sinks | grep -q null || pactl load-module module-null-sink sink_name=null >/dev/null

# A Wine prefix that reports Windows 10, hands URLs to the browser stand-in and shows a desktop
# (with its tray) where the tray icon and its menu can be reached.
export WINEPREFIX="$RUN/wine" WINEDEBUG=${WINEDEBUG:--all}
if [ ! -f "$WINEPREFIX/system.reg" ]; then
    wineboot -i >/dev/null 2>&1
    wine winecfg -v win10 >/dev/null 2>&1
    NEW_PREFIX=1
fi
# Wine 8's user32 lacks IsMouseInPointerEnabled, which Avalonia calls on Windows 8 and later, so
# NorneVik.exe alone is shown Windows 7 (Avalonia then reads mouse messages instead of pointer ones).
wine reg add 'HKCU\Software\Wine\AppDefaults\NorneVik.exe' /v Version /d win7 /f >/dev/null 2>&1
wine reg add 'HKCU\Software\Wine\WineBrowser' /v Browsers /d "$ROOT/stubs/browser/browser.py" /f >/dev/null 2>&1
wine reg add 'HKCU\Software\Wine\Explorer' /v Desktop /d Default /f >/dev/null 2>&1
wine reg add 'HKCU\Software\Wine\Explorer\Desktops' /v Default /d 1600x1000 /f >/dev/null 2>&1
# On a new prefix wineboot's desktop came up before these keys, not a virtual one: it must end first.
[ -z "${NEW_PREFIX:-}" ] || wineserver -w
export NORNEVIK_SERVICE_URL="$SERVICE" NORNEVIK_BROWSER_LOG="$RUN/logs/browser.log"

# Avalonia's ANGLE cannot compile its shaders under Wine; without Direct3D it draws in software.
export WINEDLLOVERRIDES="d3d11,d3d9,dxgi,d3d10core=d"
# .NET's W^X double mapping of jitted code is unreliable under Wine: freeing a dynamic method's code
# crashed the runtime ("Internal CLR error") within a minute of recording.
export DOTNET_EnableWriteXorExecute=0
echo "NorneVik: display $DISPLAY, service $SERVICE, logs in $RUN/logs"
wine "$RUN/app/NorneVik.exe" "$@" 2>"$RUN/logs/wine.log"
# The program can start itself again and quit (app reset, an installed update): the service stays
# up until nothing runs in the prefix any more.
wineserver -w
