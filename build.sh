#!/usr/bin/env bash
# Builds everything in SIREN.sln and runs every test: the launcher's on .NET, the setup's under
# Mono in Xvfb, with HOME (and so Mono's registry) in a temporary folder.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SIREN.sln -c Release
dotnet test 001_MiriTro.Tests/MiriTro.Tests.csproj -c Release --no-build
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" MONO_IOMAP=all xvfb-run -a mono "$runner" 002_SirenSetup.Tests/bin/Release/net48/SirenSetup.Tests.dll
