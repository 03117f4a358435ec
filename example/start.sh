#!/usr/bin/env bash
# Starts the provisioning backend stand-in in the background and the host in the foreground;
# Ctrl-C stops the host, and the backend with it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build FidoManager.sln -v quiet -nologo
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll &
backend=$!
trap 'kill $backend' EXIT
dotnet example/UafHost/bin/Debug/net10.0/UafHost.dll
