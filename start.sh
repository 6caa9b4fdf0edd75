#!/usr/bin/env bash
# Builds CaldaLin and the two stand-ins (stubs/), starts the stand-ins on loopback over a fresh run folder,
# writes the Posmatik registry values and BarConfig.ini, and runs the service under mono-service.
# Ctrl-C stops the service (OnStop), then the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
SQL_PORT=${SQL_PORT:-14330}
CENTER_PORT=${CENTER_PORT:-8095}
dotnet build CaldaLin.slnx -nologo -v q
RUN=$PWD/run/$(date +%Y%m%d-%H%M%S)
mkdir -p "$RUN/posmatik" "$RUN/eventlog"
cp -r stubs/center/data "$RUN/center"
dotnet stubs/sqlserver/bin/Debug/net10.0/SqlServerStub.dll "$SQL_PORT" "$RUN/sql" & SQL_PID=$!
dotnet stubs/center/bin/Debug/net10.0/CenterStub.dll "$CENTER_PORT" "$RUN/center" & CENTER_PID=$!
REG=~/.mono/registry/CurrentUser/software/posmatik
mkdir -p "$REG"
cat > "$REG/values.xml" <<XML
<values>
<value name="Path" type="string">$RUN/posmatik</value>
<value name="ConnectionString" type="string">Data Source=127.0.0.1,$SQL_PORT;Initial Catalog=LOGODB;User ID=sa;Password=sa</value>
</values>
XML
sed "s/^Sunucu Ip=.*/Sunucu Ip=127.0.0.1:$CENTER_PORT/" src/CaldaLin/BarConfig.ini > "$RUN/posmatik/BarConfig.ini"
sleep 2
echo "run folder: $RUN"
cd src/CaldaLin/bin/Debug/net48
MONO_EVENTLOG_TYPE="local:$RUN/eventlog" mono-service --no-daemon -l:"$RUN/caldalin.lock" -d:"$PWD" CaldaLin.exe & SERVICE_PID=$!
trap 'kill -TERM $SERVICE_PID 2>/dev/null; wait $SERVICE_PID; kill $SQL_PID $CENTER_PID 2>/dev/null; wait' INT TERM
wait $SERVICE_PID
