#!/usr/bin/env bash
# ./build.sh        builds the library, the stand-ins and the tests
# ./build.sh test   builds and runs the tests (under Mono, with Xvfb for Windows Forms)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
gcc -shared -fPIC -O2 -Wall -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
dotnet build stubs/DeviceStandIn/DeviceStandIn.csproj -nologo -v q
dotnet build tests/caltatra.DevTools.Tests.csproj -nologo -v q
if [ "${1:-}" = "test" ]; then
  # the shim lets the tests open the stand-in's pty as a serial or I2C port (stubs/ptyshim)
  LD_PRELOAD="$PWD/stubs/ptyshim/libptyshim.so" xvfb-run -a dotnet test tests/caltatra.DevTools.Tests.csproj --no-build -nologo
fi
