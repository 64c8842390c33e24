#!/usr/bin/env bash
# Builds every project, starts the SQL Server stand-in on a new database and runs all the tests.
set -e
cd "$(dirname "$0")"
dotnet build Backend.slnx
db=$(mktemp -u /tmp/backend-tests-XXXXXX.db)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$db" &
server=$!
trap 'kill $server; rm -f "$db"' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
dotnet test tests --no-build
