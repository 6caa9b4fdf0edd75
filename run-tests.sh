#!/usr/bin/env bash
# Builds everything and runs the xunit tests (net48) under Mono with xunit.runner.console.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CaldaLin.slnx -nologo -v q
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/CaldaLin.Tests/bin/Debug/net48/CaldaLin.Tests.dll -parallel none "$@"
