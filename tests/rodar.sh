#!/bin/bash
# Compila tudo (programa, stubs/ e testes) e roda os testes no Mono, sob Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build PCVitalis.slnx -nologo -v q
tmp=$(mktemp -d)
mkdir -p "$tmp/eventlog" "$tmp/registro" "$tmp/home"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
HOME="$tmp/home" MONO_REGISTRY_PATH="$tmp/registro" MONO_EVENTLOG_TYPE="local:$tmp/eventlog" \
  xvfb-run -a mono "$runner" tests/PCVitalis.Tests/bin/Debug/net48/PCVitalis.Tests.dll -noappdomain -nologo "$@" | tee "$tmp/saida.txt"
rc=${PIPESTATUS[0]}
set -e
grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*" "$tmp/saida.txt" | tail -1 |
  awk -F'[:,] *' '{ print ($2 - $4 - $6) " passed, " ($4 + $6) " failed" }'
rm -rf "$tmp"
exit $rc
