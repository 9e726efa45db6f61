#!/bin/sh
# Stand-in for the TSC TTP label printer: a virtual serial port (a socat pty) whose far end
# records every byte that reaches the printer into a file.
# Usage: stubs/printer.sh COMMAND [ARG...]
# Runs COMMAND with TTP_PORT (the port) and TTP_RECORD (the recorded bytes, emptied first) set,
# ptyshim.so in LD_PRELOAD, MONO_IOMAP=all and stubs/ on PATH (for CMD.exe), then stops the
# port and exits with COMMAND's status.
stubs=$(cd "$(dirname "$0")" && pwd)
export TTP_PORT="${TTP_PORT:-/tmp/ttp/port}"
export TTP_RECORD="${TTP_RECORD:-/tmp/ttp/printed.bin}"
mkdir -p "$(dirname "$TTP_PORT")" "$(dirname "$TTP_RECORD")" "$stubs/obj" || exit 1
if [ ! -f "$stubs/obj/ptyshim.so" ] || [ "$stubs/ptyshim.c" -nt "$stubs/obj/ptyshim.so" ]; then
    gcc -shared -fPIC -o "$stubs/obj/ptyshim.so" "$stubs/ptyshim.c" -ldl || exit 1
fi
: > "$TTP_RECORD"
socat -u pty,raw,echo=0,link="$TTP_PORT" open:"$TTP_RECORD",creat,append &
socat_pid=$!
trap 'kill $socat_pid' EXIT
for i in 1 2 3 4 5 6 7 8 9 10; do
    [ -e "$TTP_PORT" ] && break
    sleep 0.2
done
LD_PRELOAD="$stubs/obj/ptyshim.so" MONO_IOMAP=all PATH="$stubs:$PATH" "$@"
