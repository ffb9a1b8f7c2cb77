#!/usr/bin/env bash
# Builds the program, the stub server and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ChatClient.slnx
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
mono "$runner" tests/ChatClient.Tests/bin/Debug/net48/ChatClient.Tests.dll | tee /tmp/chatclient-tests.log || status=$?
# The plain closing line: passed and failed counts from the runner's summary.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/echo "$((\1-\2-\3-\4)) passed, $((\2+\3)) failed, \4 skipped"/p' /tmp/chatclient-tests.log | sh
exit $status
