#!/bin/sh
# Builds the stand-ins of Windows' device stack and the camera (every stubs/*.c) into one library,
# stubs/out/libkamera.so, reached under the names Mono loads: libole32.so, libsetupapi.so,
# libwinusb.so, and libkernel32.so for LD_PRELOAD (kernel32's CreateFileW/CloseHandle); and the
# driver installer's stand-in, stubs/out/wdi-simple.exe (copied to driver/ beside the program).
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/libkamera.so *.c -ldl
for n in ole32 setupapi winusb kernel32; do ln -sf libkamera.so out/lib$n.so; done
mcs -nologo -out:out/wdi-simple.exe wdi-simple.cs
