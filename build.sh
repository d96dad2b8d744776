#!/bin/sh
# Builds every part into install/RM/SQL (the layout of an installation) and runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
chmod +x stubs/make-standin.sh
export MONO_IOMAP=all
PACKAGES=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/Tests.dll -parallel none -noshadow "$@"
