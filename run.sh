#!/bin/bash
# Tries the program against the device stand-in: builds both and the pty serial library, makes
# a serial line with socat, starts the stand-in on one end and opens the program on this X
# display. Options are passed to the stand-in, for example: ./run.sh --mode 2
set -e
cd "$(dirname "$0")"
line=/tmp/s10-line
mkdir -p "$line/device"
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
dotnet build src/S10_Factory_Update_Tool.csproj
dotnet build stubs/S10Device/S10Device.csproj
export LD_PRELOAD="$PWD/stubs/ptyserial.so"
socat pty,raw,echo=0,link="$line/A" pty,raw,echo=0,link="$line/B" &
socat_pid=$!
trap 'kill $device_pid $socat_pid 2> /dev/null' EXIT
sleep 1
mono stubs/S10Device/bin/S10Device.exe "$line/B" "$line/device" "$@" > "$line/device.log" &
device_pid=$!
echo "Type $line/A into the port box and press Connect. The device keeps its files in $line/device."
mono src/bin/S10_Factory_Update_Tool.exe
