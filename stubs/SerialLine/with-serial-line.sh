#!/usr/bin/env bash
# Stand-in for a serial device, for the tests: runs the command given with socat's pair of linked
# pseudo-terminals, SERIAL_PORT for the program's end and SERIAL_DEVICE for the device's, and with
# modemlines.c preloaded so that Mono's SerialPort can open a pseudo-terminal.
set -eu
dir=$(mktemp -d)
gcc -shared -fPIC -o "$dir/modemlines.so" "$(dirname "$0")/modemlines.c" -ldl
socat pty,raw,echo=0,link="$dir/ttyA" pty,raw,echo=0,link="$dir/ttyB" &
socat_pid=$!
trap 'kill $socat_pid; rm -rf "$dir"' EXIT
while [ ! -e "$dir/ttyA" ] || [ ! -e "$dir/ttyB" ]; do sleep 0.1; done
SERIAL_PORT="$dir/ttyA" SERIAL_DEVICE="$dir/ttyB" LD_PRELOAD="$dir/modemlines.so" "$@"
