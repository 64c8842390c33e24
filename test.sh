#!/usr/bin/env bash
# Builds every project and runs all the tests.
set -e
cd "$(dirname "$0")"
dotnet build Backend.slnx
dotnet test tests --no-build
