#!/usr/bin/env bash
# Starts BusManager here: builds it, starts the servers it talks to, gives its working folder
# 7za.exe (a link to Debian's 7za) and the default installation, and runs its own executable.
set -eu
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo
bash scripts/servers.sh
izlaz=src/bin/Debug/net10.0
ln -sf /usr/bin/7za "$izlaz/7za.exe"
bash scripts/instanca.sh "$izlaz" c11
exec "$izlaz/BusManager"
