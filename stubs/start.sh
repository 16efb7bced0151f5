#!/bin/bash
# Runs the program as a user would, with the stand-ins in place of Windows and the camera:
#   KAMERA=r6 bash stubs/start.sh [--auto]     (names in stubs/kamery.txt; none or KAMERA=brak: no camera)
# Builds the program and the stand-ins (the driver installer into driver/ beside the program), plugs
# the camera in afresh (its saved state removed), and keeps Xvfb up for the copy that "Read another
# camera" starts.
cd "$(dirname "$0")/.." || exit 1
[ -z "$DISPLAY" ] && exec xvfb-run -a bash "$0" "$@"
s=$PWD/stubs
sh "$s/build.sh" || exit 1
b=$(dotnet build -nologo -v q LicznikMigawki.csproj 2>&1) || { echo "$b"; exit 1; }
mkdir -p bin/Debug/net48/driver && cp "$s/out/wdi-simple.exe" bin/Debug/net48/driver/   # the driver installer
rm -f "${KAMERA_STAN:-/tmp/belteto-kamera-$KAMERA.stan}"
if [ -z "$BELTETO_SERWER" ]; then   # the Belteto server's stand-in on 127.0.0.1, unless one is named
    exec 3< <(python3 "$s/serwer.py" 0); srv=$!; read -r BELTETO_SERWER <&3; export BELTETO_SERWER; trap 'kill $srv' EXIT
fi
export LD_LIBRARY_PATH=$s/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} LICZNIK_START=$$
LD_PRELOAD=$s/out/libkernel32.so mono bin/Debug/net48/LicznikMigawki.exe "$@"
while env -u LICZNIK_START grep -qsxz "LICZNIK_START=$$" /proc/[0-9]*/environ; do sleep 1; done
