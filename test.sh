#!/usr/bin/env bash
# Builds the libraries and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/Talvitix.Tests --nologo
