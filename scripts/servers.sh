#!/usr/bin/env bash
# Installs (where missing) and starts the servers BusManager talks to, all on this machine:
# Firebird 3 (SYSDBA/masterkey), RabbitMQ (guest account), an FTP server on 127.0.0.1:21 whose
# user busmanager has AutoUpdater/ in its home, and the central server's stand-in (stubs/).
set -eu
cd "$(dirname "$0")/.."
paketi="firebird3.0-server firebird3.0-utils rabbitmq-server p7zip-full python3-pyftpdlib"
if ! dpkg -s $paketi >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $paketi
fi

service firebird3.0 start
# the package sets a random SYSDBA password; the code's connection strings use masterkey
if ! gsec -user sysdba -password masterkey -display sysdba >/dev/null 2>&1; then
  . /etc/firebird/3.0/SYSDBA.password
  gsec -user sysdba -password "$ISC_PASSWORD" -modify sysdba -pw masterkey
  sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
fi

service rabbitmq-server start
rabbitmqctl await_startup >/dev/null

slusa() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
ftp=/srv/busmanager-ftp
mkdir -p "$ftp/AutoUpdater" log
if ! slusa 21; then
  nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -d "$ftp" -u busmanager -P busmanager > log/ftp.log 2>&1 &
fi

# the stand-in keeps what it receives while it runs, so one that is running is kept
port=$(/usr/bin/python3 -c 'import json; print(json.load(open("src/appsettings.json"))["RestAPI"]["Port"])')
if ! slusa "$port"; then
  dotnet build stubs/CentralniServer -v q -nologo
  nohup dotnet stubs/CentralniServer/bin/Debug/net10.0/CentralniServer.dll > log/centralni.log 2>&1 &
fi
for _ in $(seq 60); do
  slusa 21 && slusa "$port" && exit 0
  sleep 1
done
echo "servers did not start: see log/" >&2
exit 1
