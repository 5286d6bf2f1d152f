#!/bin/bash
# Starts FluencyServer with its stand-ins: the stand-in SQL server (a new database is made from Database/schema.sql)
# and a local SMTP server, each only if its port is not already open. Data, logs and settings go to ./run.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN="$PWD/run"
mkdir -p "$RUN"
for f in FluencyServer.config NotificationSettings.xml; do [ -f "$RUN/$f" ] || cp "003_FluencyServer/$f" "$RUN/"; done
dotnet build stubs/SqlServer/SqlServer.csproj -v q -nologo
dotnet build 003_FluencyServer/FluencyServer.csproj -v q -nologo
open() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! open 14330; then
  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$RUN/fluency.db" 003_FluencyServer/Database/schema.sql > "$RUN/sqlserver.log" 2>&1 &
  until open 14330; do sleep 1; done
fi
if ! open 2525; then
  /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" > "$RUN/smtp.log" 2>&1 &
  until open 2525; do sleep 1; done
fi
export MONO_IOMAP=all
exec xvfb-run -a mono 003_FluencyServer/bin/Debug/net48/FluencyServer.exe "$RUN/FluencyServer.config"
