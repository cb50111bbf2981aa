#!/usr/bin/env python3
"""Stand-in for the instrument's RX660 controller in its boot mode (the device cannot be had here),
for the flash loader (008 Peldetix.Device.Driver.Flash, RX660 path).

socat links a pseudo-terminal (default /dev/ttyBOOT0) to this program's stdin/stdout; start it
with start.sh.  It plays the board's PSOC, which takes the ASCII lines "StartFlashBootLoader…" and
"ResetRXController…", and the controller's boot ROM: the start-up (zeros answered with zero, 0x55
answered with 0xC1), then framed commands "01 LenH LenL Cmd Data Sum 03" answered with
"81 00 01 Cmd Sum 03", "81 Len Cmd Data Sum 03" or the error "81 00 02 Cmd|80 Code Sum 03":
device type (38), endian (36), frequency (32), bit rate (34), synchronisation (00), blank check
(10), block erase (12), program (13, then its data frame "81 … 13 Data Sum 03"), option bytes (48)
and endian setting (4A).  It checks what the device checks: frame end and sum, the order of the
set-up commands, addresses within the flash and on a block or program unit, an erase only of a
whole block, and a program only over blank flash.
The flash (0xFFF80000-0xFFFFFFFF) persists as S-records in $PELDETIX_BOOTLOADER_STATE/flash.mot
(default /var/lib/peldetix-bootloader), written when the board is reset after a change, so that what
was flashed can be compared with the file; delete it (with the stand-in stopped) for a blank device.
"""

import ctypes
import os
import select
import struct
import sys
import termios
import threading

FLASH_START, FLASH_SIZE = 0xFFF80000, 0x80000
# erase blocks: eight of 8 KiB at the top, fourteen of 32 KiB below
BLOCKS = [0xFFFFE000 - i * 0x2000 for i in range(8)] + [0xFFFE8000 - i * 0x8000 for i in range(14)]
PROGRAM_UNIT = 128
SETUP = [0x38, 0x36, 0x32, 0x34, 0x00]          # the order the boot ROM takes the set-up commands in
DEVICE_TYPE = b"R5F56604"
ICLK, PCLK = 120000000, 60000000

ERR_UNSUPPORTED, ERR_PACKET, ERR_CHECKSUM, ERR_FLOW = 0xC0, 0xC1, 0xC2, 0xC3
ERR_ADDRESS, ERR_NON_BLANK, ERR_PROGRAM = 0xD0, 0xE0, 0xE2


def log(msg):
    print(msg, file=sys.stderr, flush=True)


def block_size(start):
    return 0x2000 if start >= 0xFFFF0000 else 0x8000


def frame(cmd, data=b""):
    body = bytes([(len(data) + 1) >> 8, (len(data) + 1) & 0xFF, cmd]) + data
    return b"\x81" + body + bytes([-sum(body) & 0xFF, 0x03])


class Flash:
    def __init__(self, path):
        self.path = path
        self.mem = bytearray(b"\xFF" * FLASH_SIZE)
        self.changed = False
        if os.path.exists(path):
            with open(path) as f:
                for line in f:
                    if line.startswith("S3"):
                        raw = bytes.fromhex(line.strip()[2:])
                        adr = int.from_bytes(raw[1:5], "big") - FLASH_START
                        self.mem[adr:adr + len(raw) - 6] = raw[5:-1]

    def blank(self, start, end):
        return self.mem.count(0xFF, start - FLASH_START, end - FLASH_START + 1) == end - start + 1

    def write(self, start, data):
        self.mem[start - FLASH_START:start - FLASH_START + len(data)] = data
        self.changed = True

    def save(self):
        if not self.changed:
            return
        self.changed = False
        lines = ["S0030000FC"]
        for off in range(0, FLASH_SIZE, 16):
            chunk = self.mem[off:off + 16]
            if chunk != b"\xFF" * 16:
                rec = bytes([21]) + (FLASH_START + off).to_bytes(4, "big") + chunk
                lines.append("S3" + (rec + bytes([~sum(rec) & 0xFF])).hex().upper())
        lines.append("S70500000000FA")
        tmp = self.path + ".tmp"
        with open(tmp, "w") as f:
            f.write("\n".join(lines) + "\n")
        os.replace(tmp, self.path)


class Board:
    def __init__(self, flash, out):
        self.flash, self.out = flash, out
        self.text = b""                 # what the PSOC has taken of an ASCII line
        self.mode = "run"               # run, start (boot ROM waits for zeros), ready, commands
        self.buf = b""
        self.phase = 0                  # set-up commands taken
        self.pending = None             # command whose second frame (81) is due
        self.program = None             # (start, end, data so far) of a program command

    def send(self, data):
        os.write(self.out, data)

    def feed(self, data):
        for b in data:
            self.psoc(b)
            if self.mode in ("start", "ready"):
                if b == 0x00:
                    self.mode = "ready"
                    self.send(b"\x00")
                elif b == 0x55 and self.mode == "ready":
                    self.mode, self.phase, self.pending, self.program = "commands", 0, None, None
                    self.send(b"\xC1")
            elif self.mode == "commands":
                self.buf += bytes([b])
                self.frames()

    def psoc(self, b):
        if b != 0x0D:
            self.text = self.text + bytes([b]) if 0x20 <= b < 0x7F else b""
            return
        line, self.text = self.text.decode(), b""
        if line.startswith("StartFlashBootLoader"):
            log(f"{line}: boot mode")
            self.mode, self.buf = "start", b""
        elif line.startswith("ResetRXController"):
            log(f"{line}: reset" + (f", flash written to {self.flash.path}" if self.flash.changed else ""))
            self.flash.save()
            self.mode, self.buf = "run", b""

    def frames(self):
        while self.buf:
            if self.buf[0] not in (0x01, 0x81):          # no frame starts here: skipped
                self.buf = self.buf[1:]
                continue
            if len(self.buf) < 3:
                return
            n = (self.buf[1] << 8) + self.buf[2]
            if len(self.buf) < n + 5:
                return
            f, self.buf = self.buf[:n + 5], self.buf[n + 5:]
            cmd = f[3] if n else 0xFF
            if n == 0 or f[-1] not in (0x03, 0x17) or (f[0] == 0x01 and f[-1] != 0x03):
                answer = frame(cmd | 0x80, bytes([ERR_PACKET]))
            elif sum(f[1:-1]) & 0xFF:
                answer = frame(cmd | 0x80, bytes([ERR_CHECKSUM]))
            elif f[0] == 0x81:
                answer = self.second_frame(cmd, f[4:-2], f[-1] == 0x03)
            else:
                answer = self.command(cmd, f[4:-2])
            if answer[3] & 0x80:
                log(f"command {cmd:02X}: error {answer[4]:02X}")
            self.send(answer)

    def command(self, cmd, data):
        def err(code):
            return frame(cmd | 0x80, bytes([code]))

        self.pending, self.program = None, None
        if cmd not in (0x00, 0x10, 0x12, 0x13, 0x32, 0x34, 0x36, 0x38, 0x48, 0x4A):
            return err(ERR_UNSUPPORTED)
        if self.phase < len(SETUP) and cmd != SETUP[self.phase] or self.phase >= len(SETUP) and cmd in SETUP:
            return err(ERR_FLOW)
        words = [int.from_bytes(data[i:i + 4], "big") for i in range(0, len(data) - 3, 4)]
        if cmd in SETUP:
            self.phase += 1
            if cmd in (0x38, 0x32):
                self.pending = cmd
            if cmd == 0x34:
                log(f"bit rate {words[0]} bit/s")
            return frame(cmd)
        if cmd in (0x10, 0x13):
            if len(words) != 2 or not FLASH_START <= words[0] <= words[1]:
                return err(ERR_ADDRESS)
            start, end = words
            if cmd == 0x10:
                return frame(cmd) if self.flash.blank(start, end) else err(ERR_NON_BLANK)
            if start % PROGRAM_UNIT or (end + 1) % PROGRAM_UNIT:
                return err(ERR_ADDRESS)
            self.program = (start, end, b"")
            return frame(cmd)
        if cmd == 0x12:
            if len(words) != 1 or words[0] not in BLOCKS:
                return err(ERR_ADDRESS)
            self.flash.write(words[0], b"\xFF" * block_size(words[0]))
            log(f"block {words[0]:08X} erased")
            return frame(cmd)
        if cmd == 0x48:
            if len(data) != 8:
                return err(ERR_PACKET)
            log(f"option bytes {data.hex(' ').upper()}")
            return frame(cmd)
        return frame(cmd)                                   # 4A endian setting

    def second_frame(self, cmd, data, last):
        if cmd == self.pending and cmd == 0x38:
            self.pending = None
            return frame(cmd, DEVICE_TYPE + (0).to_bytes(4, "big") + (0xFFFFFFFF).to_bytes(4, "big")
                         + FLASH_START.to_bytes(4, "big") + (0x40000).to_bytes(4, "big"))
        if cmd == self.pending and cmd == 0x32:
            self.pending = None
            return frame(cmd, ICLK.to_bytes(4, "big") + PCLK.to_bytes(4, "big"))
        if cmd != 0x13 or self.program is None:
            return frame(cmd | 0x80, bytes([ERR_FLOW]))
        start, end, got = self.program
        got += data
        if len(got) > end - start + 1 or last and len(got) != end - start + 1:
            self.program = None
            return frame(cmd | 0x80, bytes([ERR_PACKET]))
        if not last:
            self.program = (start, end, got)
            return frame(cmd)
        self.program = None
        if not self.flash.blank(start, end):
            return frame(cmd | 0x80, bytes([ERR_PROGRAM]))
        self.flash.write(start, got)
        return frame(cmd)


def keep_line_settings(port):
    """A pseudo-terminal keeps no parity bit, so an open with the same settings as the last one asks
    for no change that it keeps, and .NET refuses it; a UART has no such trouble.  The loader opens
    the port again at once (its constructor, then Programm).  So the stop-bit setting, which means
    nothing here, is set back to two the moment the port is closed and, while it is open, as soon
    as the loader has set it (inotify tells of each open and close), and the next open has
    something to change.  Holding the port open also keeps socat from ending when it is closed."""
    libc = ctypes.CDLL(None, use_errno=True)
    path = os.path.realpath(port)
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
    watch = libc.inotify_init()
    libc.inotify_add_watch(watch, path.encode(), 0x08 | 0x10 | 0x20)    # IN_CLOSE_WRITE, _NOWRITE, IN_OPEN
    opened = 0
    while True:
        if select.select([watch], [], [], 0.0002 if opened > 0 else None)[0]:
            events = os.read(watch, 4096)
            for i in range(0, len(events), 16):
                opened += 1 if struct.unpack_from("iI", events, i)[1] & 0x20 else -1
        attrs = termios.tcgetattr(fd)
        if not attrs[2] & termios.CSTOPB:
            attrs[2] |= termios.CSTOPB
            termios.tcsetattr(fd, termios.TCSANOW, attrs)


def main():
    port = os.environ.get("PELDETIX_BOOTLOADER_PORT", "/dev/ttyBOOT0")
    state = os.environ.get("PELDETIX_BOOTLOADER_STATE", "/var/lib/peldetix-bootloader")
    os.makedirs(state, exist_ok=True)
    board = Board(Flash(os.path.join(state, "flash.mot")), sys.stdout.fileno())
    threading.Thread(target=keep_line_settings, args=(port,), daemon=True).start()
    log(f"bootloader stand-in ready on {port} (flash in {state})")
    while True:
        data = os.read(sys.stdin.fileno(), 4096)
        if not data:
            return
        board.feed(data)


if __name__ == "__main__":
    main()
