#!/bin/sh
# Starts the instrument stand-in (instrument.py) in the background and links its ports:
# /dev/ttyLP0 (command port) and /dev/ttyLP2 (fast recording port) are pseudo-terminals made
# by socat and joined to the stand-in's unix sockets.  Run as root.  Safe to run again: what
# already runs is left alone.  Returns once /dev/ttyLP0 exists.
#   PELDETIX_INSTRUMENT_STATE  EEPROM store and printer output (default /var/lib/peldetix-instrument)
#   PELDETIX_INSTRUMENT_RUN    sockets, pid files, log            (default /run/peldetix-instrument)
#   PELDETIX_INSTRUMENT_TRACE=1  log every command but the status polls
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${PELDETIX_INSTRUMENT_STATE:-/var/lib/peldetix-instrument}
RUN=${PELDETIX_INSTRUMENT_RUN:-/run/peldetix-instrument}
export PELDETIX_INSTRUMENT_STATE=$STATE PELDETIX_INSTRUMENT_RUN=$RUN
PY=/usr/bin/python3
[ -x "$PY" ] || PY=python3

if ! command -v socat >/dev/null 2>&1; then
    apt-get install -y socat >/dev/null 2>&1 || { apt-get update >/dev/null && apt-get install -y socat >/dev/null; }
fi
mkdir -p "$STATE" "$RUN"

# running and not a zombie (an ended process whose parent has not collected it)
alive() {
    [ -f "$RUN/$1.pid" ] || return 1
    st=$(awk '{print $3}' "/proc/$(cat "$RUN/$1.pid")/stat" 2>/dev/null) || return 1
    [ -n "$st" ] && [ "$st" != Z ]
}

if ! alive instrument; then
    rm -f "$RUN/ttyLP0.sock" "$RUN/ttyLP2.sock"
    TRACE=""
    [ "${PELDETIX_INSTRUMENT_TRACE:-0}" = 1 ] && TRACE=--trace
    nohup "$PY" "$HERE/instrument.py" $TRACE >>"$RUN/instrument.log" 2>&1 &
    echo $! >"$RUN/instrument.pid"
    i=0
    while [ ! -S "$RUN/ttyLP0.sock" ] || [ ! -S "$RUN/ttyLP2.sock" ]; do
        i=$((i + 1)); [ $i -gt 100 ] && { echo "instrument stand-in did not start, see $RUN/instrument.log" >&2; exit 1; }
        sleep 0.1
    done
fi

for port in ttyLP0 ttyLP2; do
    if ! alive "$port"; then
        rm -f "/dev/$port"
        nohup socat "PTY,link=/dev/$port,raw,echo=0,mode=666" "UNIX-CONNECT:$RUN/$port.sock" >>"$RUN/socat-$port.log" 2>&1 &
        echo $! >"$RUN/$port.pid"
    fi
done

# ready once both links exist and the stand-in looks after their line settings
i=0
until [ -e /dev/ttyLP0 ] && [ -e /dev/ttyLP2 ] && stty -F /dev/ttyLP0 -a 2>/dev/null | grep -q ' cstopb' \
      && stty -F /dev/ttyLP2 -a 2>/dev/null | grep -q ' cstopb'; do
    i=$((i + 1)); [ $i -gt 100 ] && { echo "/dev/ttyLP0 did not appear, see $RUN/socat-ttyLP0.log" >&2; exit 1; }
    sleep 0.1
done
echo "instrument stand-in running: /dev/ttyLP0, /dev/ttyLP2 (state in $STATE)"
