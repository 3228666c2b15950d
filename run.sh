#!/usr/bin/env bash
# Starts Brivaza with any of its arguments as a user would, under Mono: Xvfb when there is no display,
# the server stand-in when nothing listens on its port (BRIVAZA_PORT, 8760), --server pointing at it.
set -e
top=$(cd "$(dirname "$0")" && pwd)
port=${BRIVAZA_PORT:-8760}
exe=$top/src/bin/Debug/net48/Brivaza.exe
server=$top/stubs/server/bin/Release/net10.0/BrivazaServer.dll
[ -f "$exe" ] && [ -f "$server" ] && [ -f "$(dirname "$exe")/libwin32.so" ] || bash "$top/build.sh" >&2
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${BRIVAZA_DISPLAY:-77}
    Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &    # ends at once if one serves it already
    for _ in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.2; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    nohup dotnet "$server" --port "$port" > "/tmp/brivaza-server-$port.log" 2>&1 &
    for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
fi
export ComSpec=${ComSpec:-/bin/sh} MONO_IOMAP=all
exec mono "$exe" --server "http://127.0.0.1:$port" "$@"
