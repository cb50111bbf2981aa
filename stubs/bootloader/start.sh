#!/bin/sh
# Starts the bootloader stand-in (bootloader.py: the instrument's RX660 controller in boot mode, for
# the flash loader 008) in the background behind a socat pseudo-terminal.  Run as root.  Safe to
# run again: a running stand-in is left alone.  Returns once the port exists.
#   PELDETIX_BOOTLOADER_PORT   the port's link            (default /dev/ttyBOOT0)
#   PELDETIX_BOOTLOADER_STATE  flash.mot, what was flashed (default /var/lib/peldetix-bootloader)
#   PELDETIX_BOOTLOADER_RUN    pid file and log            (default /run/peldetix-bootloader)
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${PELDETIX_BOOTLOADER_PORT:-/dev/ttyBOOT0}
RUN=${PELDETIX_BOOTLOADER_RUN:-/run/peldetix-bootloader}
export PELDETIX_BOOTLOADER_PORT=$PORT
PY=/usr/bin/python3
[ -x "$PY" ] || PY=python3

if ! command -v socat >/dev/null 2>&1; then
    apt-get install -y socat >/dev/null 2>&1 || { apt-get update >/dev/null && apt-get install -y socat >/dev/null; }
fi
mkdir -p "$RUN"

# running and not a zombie (an ended process whose parent has not collected it)
alive() {
    [ -f "$RUN/bootloader.pid" ] || return 1
    st=$(awk '{print $3}' "/proc/$(cat "$RUN/bootloader.pid")/stat" 2>/dev/null) || return 1
    [ -n "$st" ] && [ "$st" != Z ]
}

if ! alive || [ ! -e "$PORT" ]; then
    alive && kill "$(cat "$RUN/bootloader.pid")"
    rm -f "$PORT"
    # the boot ROM's answers are due within milliseconds: real-time priority where it may be had
    RT=""; chrt -f 10 true 2>/dev/null && RT="chrt -f 10"
    nohup $RT socat "PTY,link=$PORT,raw,echo=0,mode=666" "EXEC:$PY $HERE/bootloader.py" >>"$RUN/bootloader.log" 2>&1 &
    echo $! >"$RUN/bootloader.pid"
fi

# ready once the link exists and the stand-in looks after its line settings
i=0
until [ -e "$PORT" ] && stty -F "$PORT" -a 2>/dev/null | grep -q ' cstopb'; do
    i=$((i + 1)); [ $i -gt 100 ] && { echo "$PORT did not appear, see $RUN/bootloader.log" >&2; exit 1; }
    sleep 0.1
done
echo "bootloader stand-in running: $PORT"
