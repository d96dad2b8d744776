#!/bin/sh
# Builds every part into install/RM/SQL (the layout of an installation) and runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
chmod +x stubs/make-standin.sh
export MONO_IOMAP=all
mono "$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools -name xunit.console.exe | grep net48/ | head -1)" tests/bin/Debug/Tests.dll -parallel none -noshadow "$@"
