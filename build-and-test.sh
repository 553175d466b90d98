#!/usr/bin/env bash
# Builds the program, the native stand-ins and the tests, then runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests -c Release -nologo -v q
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/bin/Release/net48/Talrolor.ERechnung.Tests.dll -noshadow -parallel none
