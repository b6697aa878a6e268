#!/usr/bin/env bash
# Starts on this machine what the service needs from stubs/ (the SQL Server stand-in with the
# middleware schema and the LIS tables, the e-mail API stand-in for alerts, socat pseudo-terminals
# for the serial interfaces), then the service. Ctrl+C stops everything.
# Analyzer ends of the serial lines: /tmp/zalnevo/NAME-analyzer.
set -euo pipefail
cd "$(dirname "$0")/.."
run=/tmp/zalnevo
mkdir -p "$run"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

for name in architect liaison vitros; do
  socat "pty,raw,echo=0,link=$run/$name" "pty,raw,echo=0,link=$run/$name-analyzer" &
  pids+=($!)
done

dotnet run --project stubs/EmailApi -- --port 14340 &
pids+=($!)

dotnet run --project stubs/SqlServer -- --port 14330 --data "$run/sqldata" \
  ZalneVo=sql/ZalneVo.sql Lis=stubs/SqlServer/lis.sql &
pids+=($!)
for _ in $(seq 1 120); do
  (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null && break
  sleep 1
done

dotnet run --project service "$@"
