#!/usr/bin/env bash
# Builds the whole solution; "./build.sh test" also runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln -c Debug -nologo -v quiet
if [ "${1:-}" = "test" ]; then
    runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
    # tests keep their licence, store and registry state out of the real home folder
    export HOME="$(mktemp -d)"
    xvfb-run -a mono "$runner" tests/Security.Tests/bin/Debug/net48/Security.Tests.dll -parallel none -noshadow
fi
