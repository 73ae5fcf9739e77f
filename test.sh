#!/bin/sh
# Builds the program, the device stand-in and the pty serial library, then runs the tests
# under Xvfb with the library preloaded.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
dotnet build stubs/S10Device/S10Device.csproj
LD_PRELOAD="$PWD/stubs/ptyserial.so" xvfb-run -a -s "-screen 0 1280x1024x24" \
    dotnet test tests/S10_Factory_Update_Tool.Tests.csproj --blame-hang-timeout 5m "$@"
