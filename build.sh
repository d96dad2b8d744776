#!/bin/sh
# Builds every part into install/RM/SQL (the layout of an installation) and runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
# The native stand-in for kernel32's GetVolumePathNameW, and the dllmap that points the agent at it.
cc -shared -fPIC -o install/RM/SQL/libkernel32standin.so stubs/kernel32/volume.c
cp stubs/kernel32/vcdbaPSlib.dll.config install/RM/SQL/
export MONO_IOMAP=all
PACKAGES=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
OUT=$(mktemp)
rc=0
mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/Tests.dll -parallel none -noshadow "$@" > "$OUT" 2>&1 || rc=$?
cat "$OUT"
# The summary as a plain closing line: "tests: N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$OUT" |
  awk '{ print "tests: " $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped" }'
rm -f "$OUT"
exit $rc
