#!/usr/bin/env bash
# 构建、在新数据库上启动程序、在Mono下运行测试、停止程序
set -u
ROOT="$(cd "$(dirname "$0")" && pwd)"
export PORT="${PORT:-8089}" FCGI_PORT="${FCGI_PORT:-9009}"
export DB_FILE="$(mktemp -u /tmp/galvoza-test-XXXXXX.db)" TEST_BASE="http://127.0.0.1:${PORT:-8089}"
dotnet build "$ROOT/src/GalvoZa.WebApi.csproj" -nologo -v q || exit 1
dotnet build "$ROOT/tests/GalvoZa.Tests.csproj" -nologo -v q || exit 1
rm -rf "$ROOT/src/Data/Report"
"$ROOT/start.sh" > /tmp/galvoza-test-server.log 2>&1 &
SERVER=$!
for i in $(seq 1 60); do curl -sf "$TEST_BASE/api/Service/GetToken?staffId=1" > /dev/null && break; sleep 1; done
RUNNER=$(ls "$HOME"/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
mono "$RUNNER" "$ROOT/tests/bin/GalvoZa.Tests.dll" -noshadow | tee /tmp/galvoza-test.out
RC=${PIPESTATUS[0]}
kill $SERVER; wait $SERVER 2>/dev/null; rm -f "$DB_FILE"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/galvoza-test.out | tail -1 |
  { read t e f s; echo "$((t-e-f-s)) passed, $((e+f)) failed, $s skipped"; }
exit $RC
