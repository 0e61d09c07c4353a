#!/usr/bin/env bash
# Builds the program and its tests, starts the vendor site's stand-in (stubs/site) and a display,
# and runs the tests under Mono.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/BlobInstallMgr.Tests.csproj -nologo -v q
site_log=$(mktemp)
python3 stubs/site/site.py tests/data/site > "$site_log" 2>/dev/null &
site=$!
trap 'kill $site; rm -f "$site_log"' EXIT
until [ -s "$site_log" ]; do sleep 0.2; done
export OBROTEC_SITE=$(head -1 "$site_log") MONO_IOMAP=all
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner=$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
xvfb-run -a -s "-screen 0 1024x768x24 -noreset" mono "$runner" tests/bin/Debug/net48/BlobInstallMgr.Tests.dll -noshadow -parallel none "$@"
