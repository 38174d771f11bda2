#!/usr/bin/env bash
# Builds src/, stubs/ and tests/ (both targets) and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
    apt-get update && apt-get install -y mono-devel
fi
dotnet build JALNOTIA.slnx -c Release -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The add-in writes its logs, session and licence cache under the user's local data folder:
# the tests get a folder of their own.
export XDG_DATA_HOME="${XDG_DATA_HOME_FOR_TESTS:-$(mktemp -d)}"
export MONO_IOMAP=all
mono "$runner" tests/JALNOTIA.Tests/bin/Release/net48/JALNOTIA.Tests.dll -noshadow -parallel none "$@"
