#!/usr/bin/env bash
# Starts OpenDwell.exe or OpenDwell-Startup.exe (the first argument; the rest go to the program)
# under mono from the build folder, with the Windows stand-ins from stubs/ laid beside it. It builds
# what is missing, and runs on $DISPLAY, or on a new Xvfb when there is none.
set -uo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
program="${1:-OpenDwell.exe}"
shift || true
for file in OpenDwell.exe OpenDwell-Startup.exe libuser32.so; do
  if [ ! -e "$here/build/$file" ]; then
    dotnet build -nologo -v q "$here/src/OpenDwell/OpenDwell.csproj" &&
      dotnet build -nologo -v q "$here/src/OpenDwell-Startup/OpenDwell-Startup.csproj" || exit 1
    break
  fi
done
cd "$here/build"
export ALSA_CONFIG_PATH="$here/build/asound.conf"
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$program" "$@"
fi
number=99
while [ -e "/tmp/.X11-unix/X$number" ] || [ -e "/tmp/.X$number-lock" ]; do number=$((number + 1)); done
Xvfb ":$number" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
server=$!
trap 'kill "$server"' EXIT
export DISPLAY=":$number"
sleep 1
echo "Open Dwell runs on a new Xvfb: DISPLAY=$DISPLAY"
mono "$program" "$@"
status=$?
# The launcher hands over to the toolbar: the display stays while the toolbar runs.
while pgrep -f "$here/build/OpenDwell.exe" >/dev/null; do sleep 1; done
exit "$status"
