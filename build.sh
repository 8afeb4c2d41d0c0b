#!/usr/bin/env bash
# Installs what is missing, builds the native stand-ins and the solution; "./build.sh test" also runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

if ! command -v mono >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi
if [ ! -x .tools/pwsh ]; then
    dotnet tool install --tool-path .tools PowerShell --version 7.6.10
fi

dotnet build lanberex.slnx -nologo -v quiet

# native stand-ins: stubs/native/NAME.c becomes NAME.dll next to every program that loads it
if [ -d stubs/native ]; then
    for out in $(find . -path '*/bin/Debug/net48' -type d); do
        for c in stubs/native/*.c; do
            gcc -shared -fPIC -O2 -o "$out/$(basename "${c%.c}").dll" "$c" -lpthread -ldl
        done
    done
fi

if [ "${1:-}" = test ]; then
    runner=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    set +e
    stubs/run "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none -xml tests/bin/results.xml
    rc=$?
    set -e
    python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/bin/results.xml").getroot().find("assembly")
print("%d passed, %d failed, %d skipped" % (int(a.get("passed")), int(a.get("failed")) + int(a.get("errors", 0)), int(a.get("skipped"))))
PY
    exit $rc
fi
