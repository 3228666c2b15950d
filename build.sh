#!/usr/bin/env bash
# Installs what is missing (Mono with its mkbundle, Xvfb, gcc, the X headers the Windows stand-in
# needs, xdotool and xclip for the tests, fonts from Debian), then builds Brivaza.exe, the tests and
# both stand-ins (stubs/server, stubs/win32).
set -e
top=$(cd "$(dirname "$0")" && pwd)
need=()
command -v mono >/dev/null && command -v mkbundle >/dev/null || need+=(mono-devel)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v gcc >/dev/null || need+=(gcc)
[ -e /usr/include/X11/extensions/record.h ] || need+=(libx11-dev libxtst-dev)
[ -e /usr/include/X11/extensions/scrnsaver.h ] || need+=(libxss-dev)
command -v xdotool >/dev/null || need+=(xdotool)
command -v xclip >/dev/null || need+=(xclip)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/x86_64-linux-gnu/libgdiplus.so.0 ] || need+=(libgdiplus)
fc-list 2>/dev/null | grep -qi dejavu || need+=(fonts-dejavu-core)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build "$top/src/Brivaza.csproj" -nologo -v q
dotnet build "$top/tests/Brivaza.Tests.csproj" -nologo -v q
dotnet build "$top/stubs/server/BrivazaServer.csproj" -c Release -nologo -v q
bash "$top/stubs/win32/build.sh" "$top/src/bin/Debug/net48" "$top/tests/bin/Debug/net48"
