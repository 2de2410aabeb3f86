#!/usr/bin/env bash
# Builds every part and the stand-ins, then runs all tests under Mono and Xvfb.
# The last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
if ! dotnet build RenlaBex.slnx -nologo -v q; then echo "0 passed, 1 failed"; exit 1; fi
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
rm -f tests/bin/results.xml
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/RenlaBex.Tests.dll -parallel none -noshadow -xml tests/bin/results.xml "$@"
if [ ! -f tests/bin/results.xml ]; then echo "0 passed, 1 failed"; exit 1; fi
passed=$(grep -o '<assembly [^>]*' tests/bin/results.xml | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' tests/bin/results.xml | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
