#!/usr/bin/env bash
# Builds, starts the stand-in game server, waits until it listens, runs the example with the given
# arguments and stops the server again. Usage: ./run.sh <login> <password> <button>...
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo >/dev/null
port=${PORT:-8080}
dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll "$port" &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
SERVER_LIST="http://127.0.0.1:$port=127.0.0.1=Local" dotnet example/bin/Debug/net10.0/Example.dll "$@"
