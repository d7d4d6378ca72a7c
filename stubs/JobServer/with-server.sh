#!/usr/bin/env bash
# Builds and starts the stand-in job server on 127.0.0.1:5180, with a new empty folder for the jobs'
# and resources' folders, runs the command given, then stops the server.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here" -c Release -v q -nologo
root=$(mktemp -d)
dotnet "$here/bin/Release/net10.0/JobServer.dll" --urls http://127.0.0.1:5180 --root "$root" --Logging:LogLevel:Default=Warning &
server=$!
trap 'kill $server; rm -rf "$root"' EXIT
until (echo > /dev/tcp/127.0.0.1/5180) 2>/dev/null; do
    kill -0 $server
    sleep 0.2
done
"$@"
