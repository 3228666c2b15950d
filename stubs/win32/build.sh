#!/bin/bash
# Stand-in for the Windows system libraries under Mono: builds libwin32.so from win32.c and,
# given the folders Brivaza.exe is in, copies it there with Brivaza.exe.config, whose dllmap
# lines send user32.dll, kernel32.dll and the rest to it.
# Usage: bash stubs/win32/build.sh [EXE_FOLDER...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v gcc >/dev/null; then
    sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update && $sudo apt-get install -y gcc
fi
gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o "$here/libwin32.so" "$here/win32.c" -lXtst -lXss -lX11 -lpthread
for dir in "$@"; do
    cp "$here/libwin32.so" "$here/Brivaza.exe.config" "$dir/"
done
