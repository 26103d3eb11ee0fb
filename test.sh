#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono (forms under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/PrilaVia.Tests.csproj -nologo -v q
export MONO_IOMAP=all
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/PrilaVia.Tests.dll -parallel none -noshadow "$@"
