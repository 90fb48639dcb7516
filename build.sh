#!/usr/bin/env bash
# ./build.sh          build everything
# ./build.sh test     build, then run the tests under Mono (xvfb-run when there is no display);
#                     without WELLAVIO_TEST_PG it starts the local PostgreSQL for the usage-log test
# ./build.sh run      build, start the OpenAI stand-in server and the example host
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build WellaVio.slnx -nologo -v q -clp:ErrorsOnly
XVFB=""; if [ -z "${DISPLAY:-}" ]; then XVFB="xvfb-run -a"; fi
case "${1:-}" in
  test)
    if [ -z "${WELLAVIO_TEST_PG:-}" ]; then . .ci/postgres.sh; fi
    RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
    LOG=$(mktemp)
    set +e
    $XVFB mono "$RUNNER" tests/bin/Debug/net48/WellaVio.Tests.dll -parallel none -noshadow | tee "$LOG"
    RC=${PIPESTATUS[0]}
    set -e
    grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$LOG" | tail -1 |
      awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2-$4-$6-$8, $4+$6, $8 }'
    exit $RC
    ;;
  run)
    PORT=${OPENAI_PORT:-5111}
    mono stubs/OpenAIServer/bin/Debug/net48/OpenAIServer.exe "$PORT" & SERVER=$!
    trap 'kill $SERVER 2>/dev/null' EXIT
    export OPENAI_BASE_URL="http://127.0.0.1:$PORT/v1"
    $XVFB mono example/bin/Debug/net48/ExampleHost.exe
    ;;
esac
