#!/usr/bin/env bash
# Installs what is missing, builds everything and runs the tests under Mono and Xvfb; ends with
# "N passed, N failed".
set -e
top=$(cd "$(dirname "$0")" && pwd)
bash "$top/build.sh"
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${BRIVAZA_TEST_DISPLAY:-78}
    Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &    # ends at once if one serves it already
    for _ in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.2; done
fi
export ComSpec=/bin/sh MONO_IOMAP=all
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/*/tools/net48 | tail -n 1)
set +e
# In the runner's own domain: Mono's unload of a test domain can hang for good when its abort
# lands in the timer thread's sort.
rm -f "$top/tests/results.xml"
timeout 1800 mono "$runner/xunit.console.exe" "$top/tests/bin/Debug/net48/Brivaza.Tests.dll" -xml "$top/tests/results.xml" -parallel none -noshadow -noappdomain
rc=$?
set -e
python3 - "$top/tests/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed")
PY
exit $rc
