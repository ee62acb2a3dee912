#!/usr/bin/env bash
# Starts the example bus host against the bus stand-in: builds everything, puts the device stand-in
# (stubs/DeviceStandIn in bus mode, table stubs/devices.txt) behind a pty named COM2 in example/ (the
# port of Settings/PCanSettings.xml), and runs BusHost with example/Settings; under Xvfb when there is
# no display. Closing the window ends it.
set -euo pipefail
cd "$(dirname "$0")/.."
./build.sh
dotnet build example/BusHost.csproj -nologo -v q
export MONO_IOMAP=all
root=$PWD
cd example
socat PTY,link=COM2,raw,echo=0 EXEC:"mono $root/stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe $root/stubs/devices.txt bus" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
for i in $(seq 50); do [ -e COM2 ] && break; sleep 0.1; done
host=(env LD_PRELOAD="$root/stubs/ptyshim/libptyshim.so" mono bin/Debug/net48/BusHost.exe Settings)
if [ -z "${DISPLAY:-}" ]; then host=(xvfb-run -a "${host[@]}"); fi
"${host[@]}"
