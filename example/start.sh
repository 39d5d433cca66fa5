#!/usr/bin/env bash
# Starts the host example (TIA Portal's part) on a project folder, with the cloud stand-in running.
# Build first: dotnet build MigratorAddIn.slnx
# Usage: example/start.sh [project folder]   (default: stubs/SampleProject/DemoProject)
set -e
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
port="${MIGRATOR_PORT:-8765}"
export MIGRATOR_CLOUD_URL="http://127.0.0.1:$port"

cloud_pid=""
if ! curl -s -o /dev/null "$MIGRATOR_CLOUD_URL/api/v1/addin/upgrade-check?tia=v21"; then
    mono "$root/stubs/CloudServer/bin/Debug/net48/CloudServer.exe" "$port" &
    cloud_pid=$!
    trap 'kill "$cloud_pid" 2>/dev/null' EXIT
    for _ in $(seq 50); do
        curl -s -o /dev/null "$MIGRATOR_CLOUD_URL/api/v1/addin/upgrade-check?tia=v21" && break
        sleep 0.2
    done
fi

mono "$root/example/TiaHost/bin/Debug/net48/TiaHost.exe" "${1:-$root/stubs/SampleProject/DemoProject}"
