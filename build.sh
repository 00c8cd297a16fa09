#!/usr/bin/env bash
# Builds everything in SIREN.sln and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SIREN.sln -c Release
dotnet test 001_MiriTro.Tests/MiriTro.Tests.csproj -c Release --no-build
