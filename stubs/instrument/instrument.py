#!/usr/bin/env python3
"""Stand-in for the measuring instrument (the device itself cannot be had here).

It sits behind the serial ports the driver (010) opens: socat links a pseudo-terminal at
/dev/ttyLP0 (command port, ASCII commands ending in CR) and one at /dev/ttyLP2 (fast port of
the dynamic-resistance recording) to the two unix sockets this program listens on.
It answers what the driver sends and no more: identity and system information, status flag
strings that follow what it was told, setters with status 1, unknown commands with status 7
(a known command with a value it cannot take: 3), the EEPROM bulk blocks (a persistent store
that starts blank: it holds and grants no licence), printer bytes (decoded and appended to a
file), and measurements computed from the simulated transformer in the settings file
(instrument.conf): winding-resistance charging, results and discharge, transformer ratio and
impedance readings, the TR test procedures, tap changes, and the fast recording stream.
Start it with start.sh.
"""

import argparse
import configparser
import math
import os
import random
import re
import socket
import struct
import sys
import termios
import threading
import time

STATUS_OK = 1
STATUS_FAIL = 2
STATUS_RANGE = 3
STATUS_NOT_ALLOWED = 7
BLANK = 0xFF
EEPROM_BLOCKS = 64


def num(x, fmt=".5g"):
    """Number text without a negative zero."""
    t = format(x, fmt)
    return t[1:] if re.fullmatch(r"-0(\.0*)?(e[-+]?\d+)?", t) else t


def log(msg):
    sys.stderr.write(f"{time.strftime('%H:%M:%S')} {msg}\n")
    sys.stderr.flush()


# --------------------------------------------------------------------------------------------
# settings, EEPROM store, printer file
# --------------------------------------------------------------------------------------------

class Settings:
    def __init__(self, path):
        cp = configparser.ConfigParser(inline_comment_prefixes=("#",))
        if not cp.read(path):
            raise SystemExit(f"settings file not found: {path}")
        idn, tr = cp["identity"], cp["transformer"]
        self.serial = idn.getint("serial")
        self.versions = {k: idn.get(k) for k in ("fw_main", "fw_tr", "hw_main", "hw_mux", "hw_tr", "hw_trafo", "hw_ps")}
        self.ps_serial = idn.getint("ps_serial")
        self.mux_type = idn.getint("mux_type")
        self.options = idn.getint("options") | 0x4000
        self.cal_date = idn.get("calibration_date").replace(".", "")
        self.cal_due = idn.get("calibration_due").replace(".", "")
        self.power_on_reset = idn.getboolean("power_on_reset")
        self.emergency = idn.getboolean("emergency_pressed")
        self.wr_cal = {k: idn.get(k).replace(" ", "") for k in ("wr_cal_ref", "wr_cal_ofs", "wr_cal_mux", "wr_cal_phmos_uv")}

        def legs(key):
            v = [float(x) for x in tr.get(key).split(",")]
            if len(v) != 3:
                raise SystemExit(f"{key}: three values expected")
            return v

        self.conn = {"H": tr.get("connection_h").strip().upper()[0], "X": tr.get("connection_x").strip().upper()[0]}
        self.r = {"H": legs("r_h"), "X": legs("r_x")}
        self.r_ref_temp = tr.getfloat("r_reference_temp")
        self.winding_temp = tr.getfloat("winding_temp")
        self.ratio = legs("turns_ratio")
        self.tap_positions = tr.getint("tap_positions")
        self.tap_step = tr.getfloat("tap_step_percent") / 100.0
        self.tap_position = tr.getint("tap_position")
        self.zsc = [complex(r, x) for r, x in zip(legs("zsc_r"), legs("zsc_x"))]
        self.xm = legs("xm")
        self.l_dc = {"H": tr.getfloat("l_dc_h"), "X": tr.getfloat("l_dc_x")}
        self.tap_motor_time = tr.getfloat("tap_motor_time")
        self.tap_motor_current = tr.getfloat("tap_motor_current")
        self.tap_switch_time = tr.getfloat("tap_switch_time")
        self.tap_dip = tr.getfloat("tap_current_dip")
        self.tap_transition_ohm = tr.getfloat("tap_transition_ohm")
        self.temp_board = tr.getfloat("temp_board")
        self.temp_ps = tr.getfloat("temp_ps")
        self.fan_rpm = tr.getint("fan_rpm")
        self.relay_ohm = tr.getfloat("relay_ohm")
        self.demag_time_scale = tr.getfloat("demag_time_scale", fallback=1.0)
        self.tr_noise = tr.getfloat("tr_input_noise_uv", fallback=20.0) * 1e-6
        self.tr_offset = tr.getfloat("tr_input_offset_uv", fallback=5.0) * 1e-6
        self.sense_ohm = tr.getfloat("sense_switch_ohm", fallback=60.0)
        self.protect_v = tr.getfloat("protect_diode_v", fallback=80.0)
        self.protect_clamp_v = tr.getfloat("protect_clamp_v", fallback=1.2)

    def r_now(self, side):
        """Winding resistances at the winding temperature (copper)."""
        k = (235.0 + self.winding_temp) / (235.0 + self.r_ref_temp)
        return [r * k for r in self.r[side]]


class Eeprom:
    """Bulk blocks of 16 bytes, kept in a text file; a block never written reads blank (0xFF)."""

    HEADER = ("# EEPROM block store of the instrument stand-in (stubs/instrument): one line per written\n"
              "# block, '<block> <32 hex digits>'. Blocks not listed are blank (FF). Delete the file to\n"
              "# get a blank instrument again.\n"
              "# Calibration dates saved with WNVCSAFE follow as 'WCG,<0 date|1 due date> <ddmmyyyy>'.\n")

    def __init__(self, path):
        self.path = path
        self.blocks = {}
        self.values = {}                     # saved settings: "WCG,<index>" -> value
        if os.path.exists(path):
            with open(path) as f:
                for line in f:
                    line = line.strip()
                    if line and not line.startswith("#"):
                        n, data = line.split()
                        if not n.isdigit():
                            self.values[n] = data
                            continue
                        self.blocks[int(n)] = bytes.fromhex(data)

    def read(self, n):
        return self.blocks.get(n, bytes([BLANK] * 16))

    def write(self, n, data):
        self.blocks[n] = bytes(data)
        self.save()

    def keep(self, values):
        self.values.update(values)
        self.save()

    def save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w") as f:
            f.write(self.HEADER)
            for k in sorted(self.blocks):
                f.write(f"{k} {self.blocks[k].hex().upper()}\n")
            for k in sorted(self.values):
                f.write(f"{k} {self.values[k]}\n")
        os.replace(tmp, self.path)


class PrinterFile:
    HEADER = (b"# Thermal printer output of the instrument stand-in (stubs/instrument): the bytes the driver\n"
              b"# sent with P... commands, decoded, appended as they came (printer control codes included).\n")

    def __init__(self, path):
        self.path = path

    def append(self, data):
        new = not os.path.exists(self.path)
        with open(self.path, "ab") as f:
            if new:
                f.write(self.HEADER)
            f.write(data)


# --------------------------------------------------------------------------------------------
# the simulated transformer: winding networks
# --------------------------------------------------------------------------------------------

def winding_legs(conn):
    """(leg, terminal+, terminal-) of the three windings; terminal 0 is the neutral."""
    if conn == "Y":
        return [(0, 1, 0), (1, 2, 0), (2, 3, 0)]
    return [(0, 1, 2), (1, 2, 3), (2, 3, 1)]


def solve(a, b):
    """Gaussian elimination with pivoting (complex or real)."""
    n = len(b)
    m = [row[:] + [b[i]] for i, row in enumerate(a)]
    for c in range(n):
        p = max(range(c, n), key=lambda r: abs(m[r][c]))
        m[c], m[p] = m[p], m[c]
        if abs(m[c][c]) < 1e-30:
            return None
        for r in range(n):
            if r != c and m[r][c] != 0:
                f = m[r][c] / m[c][c]
                for k in range(c, n + 1):
                    m[r][k] -= f * m[c][k]
    return [m[i][n] / m[i][i] for i in range(n)]


def connected(conn, a, b):
    seen, todo = {a}, [a]
    while todo:
        t = todo.pop()
        for _, p, q in winding_legs(conn):
            for u, v in ((p, q), (q, p)):
                if u == t and v not in seen:
                    seen.add(v)
                    todo.append(v)
    return b in seen


def transfer(conn, z_legs, plus, minus, s_plus=None, s_minus=None, r_rel=0.0):
    """Voltage between the sense terminals per ampere fed in at the terminals `plus` and out at
    `minus` (sets of terminals tied together by the relays, each of r_rel ohm).  None: no path
    (open circuit)."""
    if not plus or not minus:
        return None
    rep = {t: t for t in range(4)}
    for group in (plus, minus):
        g = sorted(group)
        for t in g:
            rep[t] = g[0]
    p, m = rep[min(plus)], rep[min(minus)]
    if plus & minus:
        # a terminal on both power sides (the relay self tests): the current loops through its plus
        # and minus relays inside the instrument; potentials per ampere, the minus relays' bus at 0
        k = len(plus & minus)

        def pot_loop(t, bus):
            return bus if t is None else r_rel / k * ((t in plus) + (t in plus and t not in minus))
        return complex(pot_loop(s_plus, 2 * r_rel / k) - pot_loop(s_minus, 0.0))
    merged_conn_ok = any(connected(conn, a, b) for a in plus for b in minus)
    if not merged_conn_ok:
        return None
    nodes = sorted({rep[t] for t in range(4)} - {m})
    idx = {n: i for i, n in enumerate(nodes)}
    size = len(nodes)
    g = [[1e-12 + 0j if i == j else 0j for j in range(size)] for i in range(size)]
    for leg, a, b in winding_legs(conn):
        y = 1.0 / z_legs[leg] if z_legs[leg] != 0 else 1e12
        ra, rb = rep[a], rep[b]
        if ra == rb:
            continue
        for u, v in ((ra, rb), (rb, ra)):
            if u in idx:
                g[idx[u]][idx[u]] += y
                if v in idx:
                    g[idx[u]][idx[v]] -= y
    inj = [0j] * size
    inj[idx[p]] = 1.0
    v = solve(g, inj)
    if v is None:
        return None

    def pot(t):
        r = rep[t]
        return 0j if r == m else v[idx[r]]

    sp = s_plus if s_plus is not None else min(plus)
    sm = s_minus if s_minus is not None else min(minus)
    return pot(sp) - pot(sm)


def path_legs(conn, a, b):
    """Windings (leg, sign) on a shortest path from terminal a to terminal b."""
    prev, todo = {a: None}, [a]
    while todo:
        nxt = []
        for t in todo:
            for leg, p, q in winding_legs(conn):
                for u, v, s in ((p, q, 1), (q, p, -1)):
                    if u == t and v not in prev:
                        prev[v] = (t, leg, s)
                        nxt.append(v)
        todo = nxt
    if b not in prev:
        return None
    out, t = [], b
    while prev[t] is not None:
        t0, leg, s = prev[t]
        out.append((leg, s))
        t = t0
    return out


def leg_voltages(conn, a, b, u, tied=()):
    """Voltages of the three windings of one side when u is applied between terminals a and b
    of a three-limb core (the winding voltages add up to zero; least-norm split); `tied`: pairs
    of terminals the relays tie together (no voltage between them)."""
    rows = []
    for p, q, x in [(a, b, u)] + [(p, q, 0.0) for p, q in tied]:
        path = path_legs(conn, p, q)
        if path is None:
            if x:
                return None
            continue
        row = [0.0, 0.0, 0.0]
        for leg, s in path:
            row[leg] += s
        rows.append((row, x))
    rows.append(([1.0, 1.0, 1.0], 0.0))
    # v = A^T (A A^T)^-1 c
    g = [[sum(r1[k] * r2[k] for k in range(3)) + (1e-12 if i == j else 0.0) for j, (r2, _) in enumerate(rows)]
         for i, (r1, _) in enumerate(rows)]
    lam = solve(g, [x for _, x in rows])
    if lam is None:
        return None
    return [sum(lam[i] * rows[i][0][k] for i in range(len(rows))) for k in range(3)]


def core_transfer(conn, zm, plus, minus, s_plus, s_minus):
    """(voltage at the sense terminals, voltage across the fed terminals) per ampere fed in at
    `plus` and out at `minus` of one side of a three-limb core with that side's magnetising
    impedances: the limb fluxes add up to zero, each leg's current is its voltage over its
    magnetising impedance plus a share common to all legs.  None: no path."""
    if not plus or not minus or not any(connected(conn, a, b) for a in plus for b in minus):
        return None
    rep = {t: t for t in range(4)}
    for group in (plus, minus):
        for t in group:
            rep[t] = min(group)
    p, m = rep[min(plus)], rep[min(minus)]
    nodes = sorted({rep[t] for t in range(4)} - {m})
    idx = {t: i for i, t in enumerate(nodes)}
    n = len(nodes)
    a = [[1e-12 + 0j if i == j else 0j for j in range(n + 1)] for i in range(n + 1)]
    for leg, t1, t2 in winding_legs(conn):
        y, r1, r2 = 1.0 / zm[leg], rep[t1], rep[t2]
        for u, sign in ((r1, 1), (r2, -1)):                    # leg current y (V1 - V2) + share, t1 -> t2
            if u in idx:
                if r1 in idx:
                    a[idx[u]][idx[r1]] += sign * y
                if r2 in idx:
                    a[idx[u]][idx[r2]] -= sign * y
                a[idx[u]][n] += sign
        if conn == "Y":                                        # the leg voltages (fluxes) add up to zero
            if r1 in idx:
                a[n][idx[r1]] += 1
            if r2 in idx:
                a[n][idx[r2]] -= 1
    if conn != "Y":                                            # a delta's legs add up to zero by themselves
        a[n] = [0j] * n + [1.0 + 0j]
    b = [0j] * (n + 1)
    b[idx[p]] = 1.0
    v = solve(a, b)
    if v is None:
        return None

    def pot(t):
        return 0j if rep[t] == m else v[idx[rep[t]]]

    return pot(s_plus) - pot(s_minus), pot(p) - pot(m)


def path_voltage(conn, legs_v, a, b):
    path = path_legs(conn, a, b)
    if not path:
        return 0j
    return sum(s * legs_v[leg] for leg, s in path)


# --------------------------------------------------------------------------------------------
# the instrument
# --------------------------------------------------------------------------------------------

WR_FLAGS, TR_FLAGS = 8, 6
DU_OHM = {"Z": 0.5, "L": 2.0, "M": 5.0, "X": 3.0, "H": 10.0, "A": 10.0, "P": 10.0}


class Source:
    """One winding-resistance current source (H or L)."""

    def __init__(self, name, ucomp):
        self.name = name
        self.on = False
        self.iset = 0.0
        self.ucomp = ucomp
        self.i = 0.0
        self.u = 0.0
        self.du = "H"
        self.du_umax = 100.0
        self.diode = "O"
        self.comp = "Z"
        self.u_max_seen = 0.0
        self.ramp = (0.0, 0.0, 0.0, 0.0)     # (from A, to A, start s, duration s) of the set current

    def set_current(self, amps, ramp_s, now):
        self.ramp = (self.iset, amps, now, ramp_s)
        self.iset = amps if ramp_s <= 0 else self.iset

    def step(self, r, l, dt, now=None):
        """Advance the current through a load of r ohm and l henry by dt seconds."""
        a, b, t0, d = self.ramp
        if d > 0 and now is not None:
            self.iset = b if now >= t0 + d else a + (b - a) * max(0.0, now - t0) / d
        if r is None:                                       # open circuit
            self.i = 0.0
            self.u = self.ucomp if (self.on and self.iset > 0) else 0.0
        elif self.on and self.iset > 0 and self.i <= self.iset:
            r = max(r, 1e-6)
            if self.i < self.iset:                          # charging at the compliance voltage
                i_fin = self.ucomp / r
                tau = l / r if l > 0 else 1e-6
                self.i = i_fin + (self.i - i_fin) * math.exp(-dt / tau)
                self.u = self.ucomp
                if self.i >= self.iset:
                    self.i = self.iset
                    self.u = r * self.i
            else:
                self.u = r * self.i
        else:                                               # discharging over the discharge unit
            floor = self.iset if self.on else 0.0
            rdu = DU_OHM.get(self.du, 10.0)
            if self.i - floor > 1e-9:
                rdu = min(rdu, self.du_umax / (self.i - floor)) if self.du_umax > 0 else 0.05
            rdu = max(rdu, 0.05)
            tau = l / (r + rdu) if l > 0 else 1e-6
            self.i = floor + (self.i - floor) * math.exp(-dt / tau)
            if self.i - floor < 1e-5:
                self.i = floor
            self.u = r * floor - rdu * (self.i - floor)
        self.u_max_seen = max(self.u_max_seen, abs(self.u))


class Relays:
    """Power and sense relays of one side (MRH / MRX)."""

    def __init__(self):
        self.p_plus, self.p_minus, self.s_plus, self.s_minus = set(), set(), None, None
        self.sw = None                       # terminals the sense+ and sense- switches tie their line to (PS/S forms)

    @staticmethod
    def terms(text):
        return {int(c) for c in text if c in "0123"}

    def set(self, rest):
        rest = rest.strip()
        kind = ""
        m = re.match(r"^(PS|P|S)?\s*(.*)$", rest)
        kind, fields = m.group(1) or "", [f for f in m.group(2).split(",")]
        fields += [""] * (4 - len(fields))
        self.sw = (self.terms(fields[2]), self.terms(fields[3])) if kind == "PS" else \
            (self.terms(fields[0]), self.terms(fields[1])) if kind == "S" else None
        if kind == "PS":
            self.p_plus, self.p_minus = self.terms(fields[0]), self.terms(fields[1])
            s1, s2 = self.terms(fields[2]), self.terms(fields[3])
            self.s_plus, self.s_minus = (min(s1) if s1 else None), (min(s2) if s2 else None)
        elif kind == "P":
            self.p_plus, self.p_minus = self.terms(fields[0]), self.terms(fields[1])
            self.s_plus = self.s_minus = None
        elif kind == "S":
            s1, s2 = self.terms(fields[0]), self.terms(fields[1])
            self.s_plus, self.s_minus = (min(s1) if s1 else None), (min(s2) if s2 else None)
        else:
            self.p_plus, self.p_minus = self.terms(fields[0]), self.terms(fields[1])
            self.s_plus = self.s_minus = None

    def power(self):
        return bool(self.p_plus) and bool(self.p_minus)

    def sense(self):
        """Sense terminals: the sense relays if set, else the power ones."""
        if self.s_plus is not None and self.s_minus is not None:
            return self.s_plus, self.s_minus
        if self.power():
            return min(self.p_plus), min(self.p_minus)
        return None

    def shorted(self):
        return len(self.p_plus) > 1 or len(self.p_minus) > 1


class Instrument:
    def __init__(self, settings, eeprom, printer):
        self.s = settings
        self.eeprom = eeprom
        self.printer = printer
        self.lock = threading.RLock()
        self.wall, self.clock = time.monotonic(), 0.0
        self.rng = random.Random()
        self.drm = None                      # set by the fast-port server
        # status flags: [register] -> bits
        self.wr = [0] * WR_FLAGS
        self.tr = [0] * TR_FLAGS
        if settings.power_on_reset:
            self.wr[0] |= 1 << 1
            self.tr[0] |= 1 << 1
        self.unsafe_forced = False
        self.lamp = False
        # winding resistance part
        self.mode = "idle"
        self.rel = {"H": Relays(), "X": Relays()}
        self.src = {"H": Source("H", 48.0), "L": Source("L", 12.0)}
        self.report_ms = 200
        self.last_step = self.now()
        self.next_result = self.now()
        self.result = None
        # integrator of the H side (mINT) and its pulse (mPULUt/mPULI): state "-" no pulse, "A" charging,
        # "S" stopped at its target, with the values at that moment ("B", read by wrpulb)
        self.integ = {"state": "-", "u": 0.0, "i": 0.0, "run": False, "r": 0.0, "target": 0.0, "pulse": "", "b": None}
        # transformer-ratio part
        self.freq_mhz = 50000
        self.tr_uset = 0.0
        self.tr_range = 0
        self.ac = "off"
        self.ramp_end = 0.0
        self.tr_meas = "UU"
        self.tr_rel = "gsrcalHX"
        self.tr_set_at = self.now()
        self.tap = settings.tap_position
        self.tap_op = None                   # (motor start time, direction) of a tap change
        self.nv = dict(eeprom.values)        # what WNV.../WC... set; the saved calibration dates come back at power-on
        self.proc = None                     # TR test procedure ("tp <n>"): (number, start time, results sent)
        self.wr_proc, self.wr_record = None, None  # WR check ("wmpcalzc"/"wmpcalpc"): (kind, start time); its record for wrp
        self.tr_gain = {"n": 5, "x": 5}      # gain stage of the H (n) and X channel: the highest one tgn/tgx allow
        self.prot_on = {"H": False, "X": False}   # input protection forced on (mPROTH/mPROTL) until mPROT
        self.rel_named = set()               # relays set by name (mRelLSet), e.g. the protection diodes' RE20 (H), RE17 (X)
        self.rel_released = set()            # relays released by name (mRelLRel) until the firmware sets them again

    def now(self):
        """The stand-in's time, s: it runs demag_time_scale times faster while the integrator runs (demag)."""
        with self.lock:
            wall = time.monotonic()
            scale = self.s.demag_time_scale if getattr(self, "integ", {}).get("run") else 1.0
            self.clock += (wall - self.wall) * scale
            self.wall = wall
            return self.clock

    # ---------------------------------------------------------------- flags
    @staticmethod
    def flag_string(regs):
        return "".join(chr(0x40 | (r & 0x3F)) for r in regs)

    def set_bit(self, regs, reg, bit, on):
        if on:
            regs[reg] |= 1 << bit
        else:
            regs[reg] &= ~(1 << bit)

    def wr_flags(self):
        self.advance()
        self.wr_proc_update()
        h, l = self.src["H"], self.src["L"]
        regs = self.wr
        self.set_bit(regs, 1, 1, h.on or l.on)                       # ProcRunning
        self.set_bit(regs, 3, 5, self.unsafe_forced or abs(h.u) > 50 or abs(l.u) > 50)  # Unsafe
        self.set_bit(regs, 3, 2, self.s.emergency)                   # Emergency
        self.set_bit(regs, 4, 1, h.diode != "B")                     # Diode H
        self.set_bit(regs, 4, 0, l.diode != "B")                     # Diode L
        regs[5] = (1 << 5) | (1 << 4) | (3 if h.on else 0) | (12 if l.on else 0)  # ACOk, Ready, PS A..D
        self.set_bit(regs, 6, 3, True)                               # line voltage present
        self.set_bit(regs, 6, 2, self.lamp and (h.on or l.on))       # warning lamp
        return self.flag_string(regs)

    PROC_STEPS, PROC_STEP_TIME = 4, 0.5

    def proc_update(self):
        """A TR test procedure measures the internal reference in steps; a result per step
        (ProcResult), EndOfProc after the last."""
        if not self.proc:
            return
        n, t0, sent = self.proc
        due = min(self.PROC_STEPS, int((self.now() - t0) / self.PROC_STEP_TIME))
        if due > sent:
            self.set_bit(self.tr, 1, 3, True)
        if sent >= self.PROC_STEPS:
            self.set_bit(self.tr, 1, 5, True)
            self.set_bit(self.tr, 1, 3, False)
            self.proc = None

    def proc_result(self):
        if not self.proc or not (self.tr[1] & (1 << 3)):
            return STATUS_NOT_ALLOWED
        n, t0, sent = self.proc
        self.proc = (n, t0, sent + 1)
        self.set_bit(self.tr, 1, 3, False)
        u = 1.0 + sent * 3.0                                   # reference steps of 1, 4, 7, 10 V
        ratio = complex(self.noise(1.0, 2e-5, 0), self.noise(0.0, 0, 2e-5))
        return f"RESP,tp{n},{sent + 1},{u:.3f},{ratio.real:.7f},{ratio.imag:.7f}"

    WR_PROC_TIME = 1.0
    WR_FULL_SCALE = {"U1": 100.0, "U2": 100.0, "I1": 50.0, "I2": 200.0}   # gain 0 of make_result's gain steps, x10

    def wr_proc_update(self):
        """A WR check reads its channels on gains 0..3 (full scale /10 each) after WR_PROC_TIME: the zero
        check their offsets (uV, uA; about 0.5 ppm of full scale), the reference check the reference's
        deviation (ppm) on the voltage channels; then its record (ProcResult) and EndOfProc."""
        if not self.wr_proc or self.now() - self.wr_proc[1] < self.WR_PROC_TIME:
            return
        kind, chans = self.wr_proc[0], ("U1", "U2", "I1", "I2") if self.wr_proc[0] == "CheckZero" else ("U1", "U2")
        pre, sd = ("Sum", lambda ch, g: 0.5 * self.WR_FULL_SCALE[ch] / 10 ** g) if kind == "CheckZero" else ("Vref", lambda ch, g: 5.0)
        recs = [pre + ch + "," + ",".join(f"{self.noise(0.0, 0, sd(ch, g)):.3f}" for g in range(4)) for ch in chans]
        self.wr_record = "RESP," + ";".join([kind] + recs)
        self.wr_proc = None
        self.wr[1] |= (1 << 4) | 1                                           # ProcResult, EndOfProc

    def tr_flags(self):
        self.proc_update()
        regs = self.tr
        on = self.ac == "on"
        self.set_bit(regs, 2, 5, on)
        self.set_bit(regs, 2, 4, on and self.now() < self.ramp_end)
        self.set_bit(regs, 2, 3, self.ac == "standby")
        self.set_bit(regs, 1, 4, on or self.proc is not None)
        self.set_bit(regs, 3, 2, self.s.emergency)
        self.set_bit(regs, 5, 5, self.tr_rel.startswith("gsrcal"))
        return self.flag_string(regs)

    @staticmethod
    def clear_bits(regs, chars):
        for k, c in enumerate(chars[:len(regs)]):
            regs[k] &= ~(ord(c) & 0x3F)

    # ---------------------------------------------------------------- winding resistance
    def side_of_source(self, name):
        """Which winding side a current source feeds through the relays (None: none)."""
        cfg = self.mode
        if not self.wr_mode_active():
            return None
        if name == "H":
            if cfg[0] == "H" and self.auto_mode() and not self.rel["H"].power() and self.rel["X"].power():
                return "X"
            return "H" if cfg[0] == "H" and self.rel["H"].power() else None
        if cfg[1] != "L":
            return None
        if self.rel["X"].power():
            return "X"
        if cfg[0] != "H" and self.rel["H"].power():
            return "H"
        return None

    def r_legs(self, side):
        r = self.s.r_now(side)
        return [complex(x, 0) for x in r]

    def load_of(self, side):
        rel = self.rel[side]
        z = transfer(self.wr_conn(side), self.r_legs(side), rel.p_plus, rel.p_minus, r_rel=self.s.relay_ohm)
        if z is None:
            return None, 0.0
        r = abs(z.real)
        mean = sum(self.s.r_now(side)) / 3.0
        return r, self.s.l_dc[side] * (r / mean if mean > 0 else 1.0)

    def advance(self):
        """Move the current sources on to now; make results at the report rate."""
        with self.lock:
            self.tap_update()
            now = self.now()
            while self.last_step < now:
                dt = min(0.01, now - self.last_step)
                for name, src in self.src.items():
                    side = self.side_of_source(name)
                    if side is None:
                        src.step(None if (src.on and src.iset > 0) else 1e6, 0.0, dt, self.last_step)
                    else:
                        r, l = self.load_of(side)
                        src.step(r, l, dt, self.last_step)
                self.integrate(dt)
                self.last_step += dt
                if self.report_ms > 0 and self.wr_mode_active() and self.last_step >= self.next_result:
                    self.next_result = self.last_step + self.report_ms / 1000.0
                    self.result = self.make_result(self.last_step)
                    self.wr[1] |= 1 << 4                                  # ProcResult

    def wr_mode_active(self):
        return (len(self.mode) == 4 or self.auto_mode()) and self.mode[0] in "H_" and self.mode[1] in "L_" and self.mode != "____"

    def auto_mode(self):
        """Auto-transformer modes (H_h_a, _Lh_a, H__la, _L_la, H_hla, _Lhla): the source feeds the
        side that has power relays, and its current flows on through the other side's sensed
        windings (series and common windings in series); both channels are read."""
        return len(self.mode) == 5 and self.mode[4] == "a"

    def wr_conn(self, side):
        """An auto-transformer's windings are star-connected whatever the settings say."""
        return "Y" if self.auto_mode() else self.s.conn[side]

    def channel_voltage(self, side):
        """Voltage at the sense terminals of one side from the source that feeds it."""
        rel = self.rel[side]
        sense = rel.sense()
        if sense is None:
            return 0.0
        for name, src in self.src.items():
            if self.side_of_source(name) == side:
                z_path = transfer(self.wr_conn(side), self.r_legs(side), rel.p_plus, rel.p_minus, r_rel=self.s.relay_ohm)
                z_sense = transfer(self.wr_conn(side), self.r_legs(side), rel.p_plus, rel.p_minus, *sense, self.s.relay_ohm)
                if z_path is None or z_sense is None or abs(z_path) == 0:
                    return 0.0
                return src.u * (z_sense.real / z_path.real)
        for name, src in self.src.items():
            if self.auto_mode() and self.side_of_source(name) not in (None, side):
                z = transfer(self.wr_conn(side), self.r_legs(side), {sense[0]}, {sense[1]})
                return src.i * abs(z.real) if z is not None else 0.0
        return 0.0

    def h_current(self):
        return sum(src.i for name, src in self.src.items() if self.side_of_source(name) == "H")

    def integrate(self, dt):
        g, i = self.integ, self.h_current()
        ui = self.channel_voltage("H") - i * g["r"]
        if g["run"]:
            g["u"] += ui * dt
            g["i"] += i * dt
        if g["state"] == "A" and abs(g["u"] if g["pulse"] == "mPULUt" else i) >= g["target"]:
            g["state"], g["b"] = "S", (g["u"], g["i"], i, ui)

    def noise(self, x, rel=2e-5, absolute=2e-7):
        return x + self.rng.gauss(0.0, abs(x) * rel + absolute)

    @staticmethod
    def gain_char(v, steps=(10.0, 1.0, 0.1)):
        for k, lim in enumerate(steps):
            if abs(v) >= lim:
                return str(k)
        return str(len(steps))

    def make_result(self, t):
        cfg = self.mode
        u1 = self.noise(self.channel_voltage("H")) if cfg[2] == "h" or self.auto_mode() else 0.0
        u2 = self.noise(self.channel_voltage("X")) if cfg[3] == "l" or self.auto_mode() else 0.0
        i1 = self.noise(self.src["H"].i, 1e-5, 1e-6)
        i2 = self.noise(self.src["L"].i, 1e-5, 1e-6)
        rsel = ("1" if cfg[0] == "H" else "2") + ("2" if cfg[1] == "L" else "1")
        cur = {"1": i1, "2": i2}

        def ratio(u, sel):
            i = cur[sel]
            return f"{u / i:.7g}" if abs(i) > 1e-4 else "***"

        def qual(x):
            return f"{min(9.9, -math.log10(2e-5 + 1e-12 / (abs(x) + 1e-12))):.1f}"

        gains = self.gain_char(u1) + self.gain_char(u2) + self.gain_char(i1, (5.0, 0.5, 0.05)) + self.gain_char(i2, (20.0, 2.0, 0.2))
        f = [f"{t:.3f}", f"{u1:.7g}", f"{u2:.7g}", f"{i1:.7g}", f"{i2:.7g}", ratio(u1, rsel[0]), ratio(u2, rsel[1]),
             qual(u1), qual(u2), qual(i1), qual(i2), qual(u1), qual(u2), rsel, gains,
             self.integ["state"], f"{self.integ['u']:.6g}", f"{self.integ['i']:.6g}", f"{self.h_current():.5g}",
             f"{self.channel_voltage('H'):.5g}"]
        return "RESP,Res," + ",".join(f)

    # ---------------------------------------------------------------- transformer ratio / impedance
    def turns(self):
        mid = (self.s.tap_positions + 1) / 2.0
        k = 1.0 + (self.tap - mid) * self.s.tap_step
        return [n * k for n in self.s.ratio]

    def tap_motor_current(self, t):
        op = self.tap_op
        if op and op[0] <= t < op[0] + self.s.tap_motor_time:
            return self.s.tap_motor_current
        return 0.0

    def tap_dip(self, t):
        """Share of the winding current left while the diverter switch moves over its transition
        resistors (1.0 outside a switching)."""
        op = self.tap_op
        if not op:
            return 1.0
        sw = op[0] + 0.7 * self.s.tap_motor_time
        if sw <= t < sw + self.s.tap_switch_time:
            return self.s.tap_dip
        return 1.0

    def tap_update(self):
        op = self.tap_op
        if op and self.now() >= op[0] + 0.7 * self.s.tap_motor_time:
            self.tap = min(self.s.tap_positions, max(1, self.tap + op[1]))
            self.tap_op = (op[0], 0) if self.now() < op[0] + self.s.tap_motor_time else None

    X_SENSE_RELAY = ("PR10", "PR12")           # in the X sense+ and sense- lines
    PROT_RELAY = {"H": "RE20", "X": "RE17"}     # tie a side's protection diodes to its terminals

    def tr_measure(self):
        """One ratio or impedance reading from the simulated transformer (complex values)."""
        f = self.freq_mhz / 1000.0 / 50.0
        n = self.turns()
        zm_h = [complex(0, x * f) for x in self.s.xm]
        zsc_h = [complex(z.real, z.imag * f) for z in self.s.zsc]
        u1 = complex(self.tr_uset, 0)
        mux = self.mode
        inject = "X" if mux.startswith("TL") or mux == "TZL" else "H"
        other = "H" if inject == "X" else "X"
        scale = [1.0] * 3 if inject == "H" else [1.0 / (k * k) for k in n]
        if self.prot_on[inject] or (self.PROT_RELAY[inject] in self.rel_named and self.tr_uset > self.s.protect_v):
            u1 = complex(min(self.tr_uset, self.s.protect_clamp_v), 0)   # the protection shorts the fed side's input
        rel_i = self.rel[inject]
        if self.tr_rel == "gsrcalX" and rel_i.power():
            # X channel on the internal reference (the applied voltage), the H channel on the sense
            # terminals of the fed side (high impedance): the voltage the core induces there
            k = core_transfer(self.s.conn[inject], [z * scale[j] for j, z in enumerate(zm_h)], rel_i.p_plus,
                              rel_i.p_minus, *rel_i.sense())
            if k is None or k[1] == 0:
                return {"u1": 0j, "u2": u1, "i1": 0j, "mode": "UU"}
            return {"u1": u1 * k[0] / k[1], "u2": u1, "i1": u1 / k[1], "mode": "UU"}
        if self.tr_rel.startswith("gsrcal"):                     # internal reference path
            return {"u1": u1, "u2": u1, "i1": u1 / 1e6, "mode": "UU"}
        if self.tr_meas in ("UI", "UIH"):
            z_legs = zsc_h if self.rel[other].shorted() else [complex(z.real, z.imag) for z in zm_h]
            z_legs = [z * scale[k] for k, z in enumerate(z_legs)]
            if rel_i.sw is not None:
                return self.sense_measure(self.s.conn[inject], z_legs, rel_i, u1)
            z = transfer(self.s.conn[inject], z_legs, rel_i.p_plus, rel_i.p_minus)
            if z is None or z == 0:
                return {"u1": u1, "u2": 0j, "i1": 0j, "y": 0j, "mode": "UI"}
            i_max = 2.0
            if abs(u1 / z) > i_max:
                u1 = u1 * (i_max * abs(z) / abs(u1))
            i1 = u1 / z
            return {"u1": u1, "u2": 0j, "i1": i1, "y": 1.0 / z, "mode": "UI"}
        # ratio: the voltage on the winding pair of the other side
        sense_i = rel_i.sense()
        sense_o = self.rel[other].sense()
        if sense_i is None:
            return {"u1": u1, "u2": 0j, "i1": 0j, "mode": "UU"}
        tied = [(min(g), t) for g in (rel_i.p_plus, rel_i.p_minus) for t in g if t != min(g)]
        v = leg_voltages(self.s.conn[inject], sense_i[0], sense_i[1], u1, tied)
        if v is None:
            return {"u1": u1, "u2": 0j, "i1": 0j, "mode": "UU"}
        # magnetising current and the small drop over half the leakage impedance
        zm = transfer(self.s.conn[inject], [z * scale[k] for k, z in enumerate(zm_h)], rel_i.p_plus or {sense_i[0]},
                      rel_i.p_minus or {sense_i[1]})
        i1 = u1 / zm if zm else 0j
        err = [1.0 - (zsc_h[k] / 2.0) / zm_h[k] for k in range(3)]
        if inject == "H":
            w = [v[k] / n[k] * err[k] for k in range(3)]
        else:
            w = [v[k] * n[k] * err[k] for k in range(3)]
        u2 = path_voltage(self.s.conn[other], w, sense_o[0], sense_o[1]) if sense_o else 0j
        return {"u1": u1, "u2": u2, "i1": i1, "mode": "UU"}

    SENSE_OFF_OHM, SENSE_INPUT_OHM = 1e10, 4e5

    def sense_measure(self, conn, z_legs, rel, u):
        """Impedance reading with the sense switches set: the source between the power terminals,
        each sense line tied to its terminals by switches of sense_switch_ohm (open ones leak
        SENSE_OFF_OHM) and the channel's input between the lines; U1 is read between the lines,
        I is the source's current (nodes 0-3 terminals, 4 sense+, 5 sense-)."""
        if not rel.power():
            return {"u1": 0j, "u2": 0j, "i1": 0j, "y": 0j, "mode": "UI"}
        br = [(a, b, 1.0 / z) for leg, a, b in winding_legs(conn) for z in [z_legs[leg]] if z != 0]
        for node, on, cut in zip((4, 5), rel.sw, self.X_SENSE_RELAY):
            on = set() if rel is self.rel["X"] and cut in self.rel_released else on
            br += [(node, t, 1.0 / (self.s.sense_ohm if t in on else self.SENSE_OFF_OHM)) for t in range(4)]
        br.append((4, 5, 1.0 / self.SENSE_INPUT_OHM))
        known = {t: (u if t in rel.p_plus else 0j) for t in rel.p_plus | rel.p_minus}
        free = [n for n in range(6) if n not in known]
        idx = {n: k for k, n in enumerate(free)}
        g = [[1e-12 + 0j if i == j else 0j for j in free] for i in free]
        rhs = [0j] * len(free)
        for a, b, y in br:
            for x, o in ((a, b), (b, a)):
                if x in idx:
                    g[idx[x]][idx[x]] += y
                    if o in idx:
                        g[idx[x]][idx[o]] -= y
                    else:
                        rhs[idx[x]] += y * known[o]
        v = solve(g, rhs)
        pot = {**known, **{n: v[idx[n]] for n in free}}
        i = sum(y * (pot[a] - pot[b]) * (1 if a in rel.p_plus else -1) for a, b, y in br
                if (a in rel.p_plus) != (b in rel.p_plus))
        return {"u1": pot[4] - pot[5], "u2": 0j, "i1": i, "y": i / u if u else 0j, "mode": "UI"}

    def tr_result(self, code):
        """TR line of the result poll "tr<filter> <n>": the average over the last averaging time
        (n x 100 ms for n < 0, n x 1 s for n > 0), with its periods once a whole averaging time has
        passed since the voltage was set and ramped (periods 0 before)."""
        now = self.now()
        f_hz = self.freq_mhz / 1000.0
        window = -code * 0.1 if code < 0 else max(code, 1) * 1.0
        periods = 0
        flags = self.tr_flags()
        if self.ac == "on" and now >= self.ramp_end + window and now - self.tr_set_at >= window:
            periods = max(1, int(window * f_hz))
        m = self.tr_measure() if self.ac == "on" else {"u1": 0j, "u2": 0j, "i1": 0j, "mode": "UU"}

        def c(z, rel=2e-5):
            zn = complex(self.noise(z.real, rel, 1e-7), self.noise(z.imag, rel, 1e-7))
            return f"{zn.real:.7g},{zn.imag:.7g}"

        u1, u2, i1 = m["u1"], m["u2"], m["i1"]
        gn = self.gain_char(abs(u1), (100.0, 10.0, 1.0, 0.1, 0.01))
        gx = self.gain_char(abs(u2), (100.0, 10.0, 1.0, 0.1, 0.01))
        gi = self.gain_char(abs(i1), (1.0, 0.1, 0.01))
        if m["mode"] == "UI":
            kind, pairs = "y", [m.get("y", 0j), u1, i1]
        else:
            kind, pairs = "t", [u2 / u1 if abs(u1) > 0 else 0j, u1, u2]
        itrms = abs(i1)
        fields = ["TR", f"{now:.3f}", flags, f"{f_hz:.3f}", f"{self.tr_uset:.3f}", str(self.tr_range or self.volt_range()),
                  f"{itrms:.6g}", f"{i1.real:.6g}", f"{i1.imag:.6g}", f"{itrms / 2.0:.4g}", f"{itrms * math.sqrt(2):.6g}",
                  kind, c(pairs[0]), c(pairs[1]), c(pairs[2]), "9.9", "9.9", "9.9", gn + gx + gi, str(periods),
                  f"{abs(self.noise(0.0, 0, 1e-4)):.4g}", "0", "0"]
        return ",".join(fields)

    def tr_noise_counts(self):
        """Offsets and noise of the two channels with no voltage applied: the input's offset and
        noise (settings) amplified by the gain stage (full scale 10^(3-stage) V = 5e6 counts),
        the noise on top of the converter's own (~100 counts)."""
        out = []
        for what in ("offset", "noise"):
            for ch in ("n", "x"):
                k = 5e6 / 10.0 ** (3 - self.tr_gain[ch])
                if what == "offset":
                    out.append(self.noise(self.s.tr_offset * k, 0.05, 20.0))
                else:
                    out.append(math.hypot(100.0, self.s.tr_noise * k) * self.rng.uniform(0.9, 1.1))
        return out

    def volt_range(self):
        for r in (1, 10, 40, 100, 250):
            if self.tr_uset <= r:
                return r
        return 250

    # ---------------------------------------------------------------- bulk, printer
    @staticmethod
    def bulk_encode(data):
        return "".join(chr(0x40 | (b >> 4)) + chr(0x40 | (b & 15)) for b in data)

    @staticmethod
    def bulk_decode(text):
        if len(text) != 32 or any((ord(ch) & 0xFFF0) != 0x40 for ch in text):
            return None
        return bytes(((ord(text[2 * k]) & 15) << 4) | (ord(text[2 * k + 1]) & 15) for k in range(16))

    @staticmethod
    def printer_decode(payload):
        out, k = bytearray(), 0
        while k < len(payload):
            c = ord(payload[k])
            if 16 <= c <= 23 and k + 1 < len(payload) and 24 <= ord(payload[k + 1]) <= 27:
                out.append(((c - 16) << 2) | (ord(payload[k + 1]) - 24))
                k += 2
            else:
                out.append(c & 0xFF)
                k += 1
        return bytes(out)

    # ---------------------------------------------------------------- identity
    def version_line(self, sig, name, ran, key, sn):
        return f"{sig},{name},{ran},{self.s.versions[key]},{sn}"

    def cal_block(self, sig, items):
        return sig + "".join(f";{k},{v}" for k, v in items)

    # ---------------------------------------------------------------- dispatcher
    def handle(self, line):
        """Answer of one command: an int status code or a data string."""
        with self.lock:
            self.advance()
            return self._handle(line)

    def _handle(self, cmd):
        s = self.s
        if cmd == "":
            return None
        if cmd.startswith("P"):                                  # printer bytes (no other command starts with P)
            payload = cmd[1:]
            if payload == "\x1f" or payload == "\x1e":            # printer reset / XOn
                return STATUS_OK
            if payload:
                self.printer.append(self.printer_decode(payload))
            return STATUS_OK
        word = re.match(r"^[A-Za-z?_]+", cmd)
        word = word.group(0) if word else ""
        arg = cmd[len(word):]
        args = [a.strip() for a in arg.strip().lstrip(",").split(",")] if arg.strip() else []

        # identity and system information
        if cmd == "wgid":
            return f"gid,mATOS,80072,{s.versions['fw_main']},{s.serial},1,{s.options}"
        versions = {"wgv": ("gv", "mATOS-Main", "80072", "fw_main", s.serial),
                    "wgvb": ("gvb", "Main-Board", "55051", "hw_main", s.serial),
                    "wgvx": ("gvx", "MUX-Board", "55052", "hw_mux", s.serial),
                    "tgv": ("gv", "mATOS-TR", "80073", "fw_tr", s.serial),
                    "tgvb": ("gvb", "TR-Board", "55053", "hw_tr", s.serial),
                    "tgvt": ("gvt", "TR-Trafo", "55055", "hw_trafo", s.serial),
                    "Wgvp": ("gvp", "PS", "55054", "hw_ps", s.ps_serial),
                    "wgvp": ("gvp", "PS", "55054", "hw_ps", s.ps_serial)}
        if cmd in versions:
            return self.version_line(*versions[cmd])
        if cmd == "wnvmxtype":
            return f"wnvmxtype,{s.mux_type}"
        if re.fullmatch(r"wc(u|uo|i|io)[12]", cmd):
            return f"{cmd};1.000000,0.000000,0.000000,0.000000,{s.temp_board:.1f}"
        if cmd == "wgc":
            date, due = self.nv.get("WCG,0", s.cal_date), self.nv.get("WCG,1", s.cal_due)
            return self.cal_block("wgc", [("Date", date), ("DueDate", due), ("Valid", 1)])
        if cmd == "wgcd":
            return self.cal_block("wgcd", [("Shunt", 0), ("I1_Mux_01", s.wr_cal["wr_cal_mux"]), ("I2_Mux_01", s.wr_cal["wr_cal_mux"])])
        if re.fullmatch(r"wgcal[1-4]?", cmd):                  # the stored calibration in four parts (one before 2.49)
            part, chans = cmd[5:] or "0", ("U1", "U2", "I1", "I2")
            items = [(f"U1_Gain_{part}", "1.000000"), (f"U2_Gain_{part}", "1.000000")]
            if part in ("0", "1"):
                items += [(f"{ch}_Ref_G0123", s.wr_cal["wr_cal_ref"]) for ch in chans]
            if part in ("0", "2"):
                items += [(f"{ch}_Ofs_0123", s.wr_cal["wr_cal_ofs"]) for ch in chans]
            if part in ("0", "4"):
                items += [(f"{ch}_PhMOfs_xy", ",".join([s.wr_cal["wr_cal_phmos_uv"]] * 16)) for ch in ("U1", "U2")]
            return self.cal_block("CalAll", items)
        if cmd == "tcvf":
            return self.cal_block("tcvf", [("ValidTR", 1), ("TRDate", s.cal_date)])
        if cmd == "WNVCSAFE":                                   # calibration saved: its dates outlive a restart
            self.eeprom.keep({k: v for k, v in self.nv.items() if k.startswith("WCG,")})
            return STATUS_OK
        if cmd in ("Wnvmread", "Wnvcread", "wnvxread", "tnvmread", "wif", "mIGetAdj",
                   "WNVMSAFE", "WNVXSAFE", "WNVCSAFE", "TNVMSAFE"):
            return STATUS_OK
        if re.fullmatch(r"(WNVMSN|WNVMVERS|TNVMVERS|WNVPSVERS|WNVPSSN|WNVOPT|WNVMTYPE|WNVMXVERS|WNVMXTYPE|GCALS)", word) and args:
            self.nv[word] = args[0]
            return STATUS_OK
        if re.fullmatch(r"WC[A-Za-z0-9]+|WCG", word) and len(args) >= 2:
            self.nv[f"{word},{args[0]}"] = args[-1]
            return STATUS_OK
        if cmd == "wSync1":
            return "a\x0b"

        # status
        if cmd == "wrs":
            flags = self.wr_flags()
            h, l = self.src["H"], self.src["L"]
            diode = chr(0x40 | (1 if h.diode == "B" else 0) | (2 if l.diode == "B" else 0))
            ps = "On" if (h.on or l.on) else "Rd"
            return (f"WRS,{self.now():.3f},{flags},{h.du}{l.du}{diode},{ps},{h.comp}{l.comp},0,"
                    f"{num(h.u, '.4g')},{num(l.u, '.4g')},{num(h.i)},{num(l.i)}")
        if cmd == "wfans":
            return f"WFANS,{self.noise(s.temp_board, 1e-3):.1f},{self.noise(s.temp_ps, 1e-3):.1f},{int(self.noise(s.fan_rpm, 5e-3))}"
        if cmd == "T?s":
            return f"T?s,{self.now():.3f},{self.tr_flags()}"
        if word in ("WXIR", "TXIR") and args:
            self.clear_bits(self.wr if word == "WXIR" else self.tr, args[0])
            return STATUS_OK
        if cmd in ("wmpcalzc", "wmpcalpc"):
            self.wr_proc, self.wr_record = ("CheckZero" if cmd == "wmpcalzc" else "CalRef", self.now()), None
            self.wr[1] &= ~1                                                  # EndOfProc
            return STATUS_OK
        if cmd == "wrp" and self.wr_record:
            self.wr[1] &= ~(1 << 4)
            record, self.wr_record = self.wr_record, None
            return record
        if cmd == "wrp":
            if self.result is None:
                return STATUS_NOT_ALLOWED
            self.wr[1] &= ~(1 << 4)
            return self.result
        if cmd == "wrpsmax":
            return f"wrpsmax,{self.src['H'].u_max_seen:.3f},{self.src['L'].u_max_seen:.3f}"
        if cmd == "wrpsclr":
            self.src["H"].u_max_seen = self.src["L"].u_max_seen = 0.0
            return STATUS_OK
        if cmd == "wruiset":
            h, l = self.src["H"], self.src["L"]
            return (f"wruiset,{h.du_umax * 1000:.0f},{l.du_umax * 1000:.0f},{h.ucomp * 1000:.0f},{l.ucomp * 1000:.0f},"
                    f"{h.u * 1000:.0f},{l.u * 1000:.0f},0,0")
        if cmd == "wrpulb":
            u, i, ia, ui = self.integ["b"] or (self.integ["u"], self.integ["i"], self.h_current(), self.channel_voltage("H"))
            return f"wrpulb,{u:.6g},{i:.6g},{ia:.5g},{ui:.5g}"

        # EEPROM bulk blocks
        m = re.fullmatch(r"TRdBulk (\d+)", cmd)
        if m:
            n = int(m.group(1))
            if n >= EEPROM_BLOCKS:
                return STATUS_RANGE
            return f"TRdBulk,{n},{self.bulk_encode(self.eeprom.read(n))}"
        m = re.fullmatch(r"TWrBulk (\d+),(.*)", cmd)
        if m:
            n, data = int(m.group(1)), self.bulk_decode(m.group(2))
            if n >= EEPROM_BLOCKS or data is None:
                return STATUS_RANGE
            self.eeprom.write(n, data)
            return STATUS_OK

        # winding-resistance setup
        if word in ("MMODEWR", "wrselt") and args:
            self.mode = args[0]
            if not self.wr_mode_active():
                self.result = None
                self.wr[1] &= ~(1 << 4)
            return STATUS_OK
        m = re.fullmatch(r"MR([HX])(.*)", cmd)
        if m:
            self.rel[m.group(1)].set(m.group(2))
            if m.group(1) == "X":                                 # the X sense lines' relays close with the switches
                self.rel_released -= set(self.X_SENSE_RELAY)
            return STATUS_OK
        m = re.fullmatch(r"MPS([HL]) ([03])", cmd)
        if m:
            self.src[m.group(1)].on = m.group(2) == "3"
            return STATUS_OK
        if word == "MPSHL" and args and args[0] in ("0", "-1"):        # both supplies off / standby
            self.src["H"].on = self.src["L"].on = False
            return STATUS_OK
        m = re.fullmatch(r"MISET([HL]),(\d+\.?\d*)(,(\d+\.?\d*))?", cmd)
        if m:
            self.src[m.group(1)].set_current(float(m.group(2)), float(m.group(4) or 0), self.now())
            return STATUS_OK
        m = re.fullmatch(r"MUSET([HL]),(\d+\.?\d*)(,\d+\.?\d*)*", cmd)
        if m:
            self.src[m.group(1)].ucomp = max(0.5, float(m.group(2)))
            return STATUS_OK
        m = re.fullmatch(r"MDU([HL]) ([ZLMXHAP])", cmd)
        if m:
            self.src[m.group(1)].du = m.group(2)
            return STATUS_OK
        m = re.fullmatch(r"MDUM([HL]) (\d+\.?\d*)", cmd)
        if m:
            self.src[m.group(1)].du_umax = max(0.0, float(m.group(2)))
            return STATUS_OK
        m = re.fullmatch(r"MDIODE([HL]) ([BOA])", cmd)
        if m:
            self.src[m.group(1)].diode = m.group(2)
            return STATUS_OK
        m = re.fullmatch(r"WCOMP([HL]) (\S)", cmd)
        if m:
            self.src[m.group(1)].comp = m.group(2)[0]
            return STATUS_OK
        if word == "wrseli" and args:
            self.report_ms = max(0, int(float(args[0])))
            self.next_result = self.now()
            return STATUS_OK
        if word == "mINT" and args:                               # I run / p pause, C clear, R taken off U
            self.integ.update(run=args[0][:1] == "I", r=float(args[1]) if len(args) > 1 and args[1] else 0.0)
            if args[0][1:2] == "C":
                self.integ.update(u=0.0, i=0.0)
            return STATUS_OK
        if word in ("mPULUt", "mPULI") and args:                   # a pulse to V·s (mPULUt) or A (mPULI); 0: none
            target = float(args[0] or 0)
            self.integ.update(state="A" if target > 0 else "-", target=target, pulse=word, b=None)
            return STATUS_OK
        m = re.fullmatch(r"mPROT([HL]?)", cmd)
        if m:                                                     # forced on, or both back to automatic
            if m.group(1):
                self.prot_on["H" if m.group(1) == "H" else "X"] = True
            else:
                self.prot_on = {"H": False, "X": False}
                self.rel_named -= set(self.PROT_RELAY.values())
            return STATUS_OK
        m = re.fullmatch(r"mRel(LSet|LRel) (\w+)", cmd)
        if m:
            (self.rel_named.add if m.group(1) == "LSet" else self.rel_named.discard)(m.group(2))
            (self.rel_released.discard if m.group(1) == "LSet" else self.rel_released.add)(m.group(2))
            return STATUS_OK
        if re.fullmatch(r"MBOOST[HL][01]|mgu[12],\d,\d|mIGAINMAX[HL] \d|mfu12 [0-9.,]+|mPROTU[HL] [HDL]"
                        r"|mISet(Ofs|Scl)[HL] [-0-9.]+|mPMAuFi \d|mUNSAFE [01]|wLamp [01]|gHWD [01]|wwdt [01]"
                        r"|wCLU|mAdsSNow|wrSync|WCPUClear|WCPU\d,.*|wmp\w+|tpr115k2|MBeep,\d+", cmd):
            if cmd.startswith("mUNSAFE"):
                self.unsafe_forced = cmd.endswith("1")
            if cmd.startswith("wLamp"):
                self.lamp = cmd.endswith("1")
            return STATUS_OK
        m = re.fullmatch(r"mt([ud]) (\d+),(\d+)", cmd)
        if m:
            start = self.now() + int(m.group(3)) / 1000.0
            self.tap_op = (start, 1 if m.group(1) == "u" else -1)
            return STATUS_OK

        # fast (DRM) port
        m = re.fullmatch(r"wfid (\S+)", cmd)
        if m:
            if self.drm:
                self.drm.send_marker(m.group(1))
            return STATUS_OK
        m = re.fullmatch(r"wfs(11|12|21|22)t,(\d+)", cmd)
        if m:
            if self.drm:
                self.drm.start(m.group(1), int(m.group(2)))
            return f"wfs{m.group(1)}t {m.group(2)}"                  # the segments it will send
        m = re.fullmatch(r"wfstop,(\d+)", cmd)
        if m:
            return f"wfstop {self.drm.stop(int(m.group(1))) if self.drm else 0}"  # change of that count
        if re.fullmatch(r"wITsetRng, ?[-0-9.]+,[-0-9.]+", cmd):
            return STATUS_OK

        # transformer ratio
        m = re.fullmatch(r"tf,(\d+)", cmd)
        if m:
            self.freq_mhz = max(1000, int(m.group(1)))
            return STATUS_OK
        m = re.fullmatch(r"TAC([FR]),([-0-9.]+),(\d+)", cmd)
        if m:
            self.tr_uset = max(0.0, float(m.group(2)))
            if m.group(1) == "F" and int(m.group(3)) > 0:
                self.freq_mhz = int(m.group(3))
            self.tr_range = int(m.group(3)) if m.group(1) == "R" else 0
            if self.tr_uset > 0:
                if self.ac != "on":
                    self.ramp_end = self.now() + 0.3
                self.ac = "on"
                self.tr_set_at = self.now()
            else:
                self.ac = "off"
            return STATUS_OK
        m = re.fullmatch(r"TAC,(-1|0)", cmd)
        if m:
            self.ac = "standby" if m.group(1) == "-1" else "off"
            return STATUS_OK
        if cmd == "TACSUS":
            self.ac = "standby"
            return STATUS_OK
        if re.fullmatch(r"gsr(mes|calHX|calH|calX)", cmd):
            self.tr_rel = cmd
            return STATUS_OK
        m = re.fullmatch(r"gM_(UU|UI|UUH|UIH)", cmd)
        if m:
            self.tr_meas = m.group(1)
            return STATUS_OK
        m = re.fullmatch(r"tr(\d) (-?\d+)", cmd)
        if m:
            return self.tr_result(int(m.group(2)))
        m = re.fullmatch(r"tp ?(-?\d+)", cmd)
        if m:
            n = int(m.group(1))
            self.proc = (n, self.now(), 0) if n > 0 else None
            self.set_bit(self.tr, 1, 5, False)
            return STATUS_OK
        if cmd == "trp":
            return self.proc_result()
        m = re.fullmatch(r"tg(n|x),(\d),(\d)", cmd)
        if m:
            self.tr_gain[m.group(1)] = int(m.group(3))
            return STATUS_OK
        if cmd == "tws":                                         # offset and wideband noise of both channels, ADC counts
            return "tws," + ";".join(f"{c:.0f}" for c in self.tr_noise_counts())
        if re.fullmatch(r"tgit,\d,\d|tga|tNORINV [=xa]|tUEC [-0-9.]+|tc|tr 0,0|Tcalf?,.*", cmd):
            return STATUS_OK

        # a known command with a value it cannot take
        return STATUS_RANGE if word in KNOWN_WORDS else STATUS_NOT_ALLOWED


KNOWN_WORDS = set("""MMODEWR wrselt MRH MRHS MRHP MRHPS MRX MRXS MRXP MRXPS MPSH MPSL MPSHL MISETH MISETL MUSETH MUSETL
    MDUH MDUL MDUMH MDUML MDIODEH MDIODEL WCOMPH WCOMPL wrseli mINT mPULUt mPULI MBOOSTH MBOOSTL mgu mIGAINMAXH
    mIGAINMAXL mfu mPROT mPROTH mPROTL mPROTUH mPROTUL mISetOfsH mISetOfsL mISetSclH mISetSclL mPMAuFi mUNSAFE wLamp
    gHWD wwdt WCPU mRelLSet mRelLRel mtu mtd wfid wfs wfstop wITsetRng tf TACF TACR TAC tgn tgx tgit tNORINV tUEC tp tr
    Tcal Tcalf TRdBulk TWrBulk WXIR TXIR MBeep WNVMSN WNVMVERS TNVMVERS WNVPSVERS WNVPSSN WNVOPT WNVMTYPE WNVMXVERS
    WNVMXTYPE GCALS WCG WCM""".split())


# --------------------------------------------------------------------------------------------
# fast port: dynamic-resistance recording stream
# --------------------------------------------------------------------------------------------

class FastPort:
    """The second port: echoes the wfid marker and streams the recording (fast ADC, protocol V2:
    start header, segments of 100 samples at 10 kHz, end byte), sampled from the simulated
    windings and the tap-changer motor."""

    SAMPLES = 100
    SCALE_IAC, SCALE_I12, SCALE_U12 = 8192, 16383, 16383                 # 100 A, 50 A, 176 V full scale

    def __init__(self, instrument):
        self.instr = instrument
        self.conn = None
        self.lock = threading.Lock()
        self.limit = 0
        self.sent = 0
        self.thread = None

    def attach(self, conn):
        conn.settimeout(1.0)                 # nobody reading the port: drop data, do not block
        with self.lock:
            self.conn = conn

    def write(self, data):
        with self.lock:
            if self.conn:
                try:
                    self.conn.sendall(data)
                except socket.timeout:
                    pass
                except OSError:
                    self.conn = None

    def send_marker(self, marker):
        self.write(marker.encode("latin-1"))

    def start(self, channels, segments):
        self.limit = 0
        if self.thread:
            self.thread.join(2.0)
        self.limit = segments
        self.thread = threading.Thread(target=self.stream, args=(channels, segments), daemon=True)
        self.thread.start()

    def stop(self, segments):
        """Ends the stream after that many more segments; answers the change of its length."""
        if not self.thread:
            return 0
        old, self.limit = self.limit, min(self.limit, self.sent + segments)
        return self.limit - old

    @staticmethod
    def b7(v, n):
        """v as n data bytes of 7 bits, high first."""
        return bytes(((v >> (7 * k)) & 0x7F) for k in reversed(range(n)))

    def stream(self, channels, segments):
        typ = {"11": 0x84, "12": 0x85, "21": 0x86, "22": 0x87}[channels]
        end_iac = self.SCALE_IAC * 200.0 / 16384
        end_i12 = self.SCALE_I12 * 50.0 / 16384
        end_u12 = self.SCALE_U12 * 176.0 / 16384

        def raw(x, end):
            return int(max(-32768, min(32767, round(x / end * 32768))))

        head = bytes([typ]) + self.b7(segments * self.SAMPLES, 3) + bytes([0x8B]) + \
            self.b7(self.SCALE_IAC, 2) + self.b7(self.SCALE_I12, 2) + self.b7(self.SCALE_U12, 2)
        self.write(head)
        self.sent = 0
        t_next = time.monotonic()
        while self.sent < self.limit:
            ins = self.instr
            seg = bytearray([0xA0 | (((self.sent * self.SAMPLES) >> 14) & 0x1F)]) + self.b7(self.sent * self.SAMPLES, 2)
            seg.append(0x90)                                                   # digital inputs: none active
            with ins.lock:
                ins.advance()
                t = ins.now()
                i = ins.src["H" if channels[0] == "1" else "L"].i
                u = ins.channel_voltage("H" if channels[1] == "1" else "X")
                r = u / i if abs(i) > 1e-6 else 0.0
                for k in range(self.SAMPLES):
                    ts = t + k * 1e-4
                    dip = ins.tap_dip(ts)
                    iac = raw(ins.tap_motor_current(ts), end_iac) >> 3 & 0x1FFF
                    i12 = raw(i * dip, end_i12) >> 2 & 0x3FFF
                    u12 = raw(r * i * dip + (1 - dip) * i * ins.s.tap_transition_ohm, end_u12) >> 2 & 0x3FFF
                    seg += bytes([0xC0 | (iac >> 7), iac & 0x7F]) + self.b7(i12, 2) + self.b7(u12, 2)
            seg += bytes([0x8F, 0x8A])
            self.write(bytes(seg))
            self.sent += 1
            t_next += self.SAMPLES * 1e-4
            time.sleep(max(0.0, t_next - time.monotonic()))
        self.write(bytes([0x81]))
        self.thread = None


# --------------------------------------------------------------------------------------------
# socket servers (socat connects the pseudo-terminals to these)
# --------------------------------------------------------------------------------------------

def keep_line_settings(link):
    """A pseudo-terminal keeps no parity bit in its settings.  So when the driver opens the port
    a second time with the same settings, nothing it asks for differs from what is stored and
    .NET refuses the open.  A real UART has no such trouble; here the stop-bit setting, which
    means nothing on a pseudo-terminal, is set back to two shortly after each open, so the
    next open has something to change."""
    fd, target, seen_clear = None, None, True
    while True:
        try:
            now = os.path.realpath(link)
            if fd is None or now != target:
                if fd is not None:
                    os.close(fd)
                fd, target = os.open(link, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK), now
                seen_clear = True                         # a new terminal: set it at once
            attrs = termios.tcgetattr(fd)
            if attrs[2] & termios.CSTOPB:
                seen_clear = False
            elif seen_clear:                              # cleared at least 1 ms ago: the open is done
                attrs[2] |= termios.CSTOPB
                termios.tcsetattr(fd, termios.TCSANOW, attrs)
                seen_clear = False
            else:
                seen_clear = True
            time.sleep(0.001)
        except OSError:
            if fd is not None:
                try:
                    os.close(fd)
                except OSError:
                    pass
            fd = None
            time.sleep(0.01)


def serve_command_port(instr, conn, trace):
    buf = b""
    while True:
        try:
            data = conn.recv(4096)
        except OSError:
            return
        if not data:
            return
        buf += data
        while b"\r" in buf:
            raw, buf = buf.split(b"\r", 1)
            line = raw.decode("latin-1").lstrip("\n")
            try:
                ans = instr.handle(line)
            except Exception as e:                              # keep answering after a bad command
                log(f"error on {line!r}: {e}")
                ans = STATUS_FAIL
            if ans is None:
                continue
            out = bytes([ans, 13]) if isinstance(ans, int) else (ans.encode("latin-1") + (b"" if ans.endswith("\x0b") else b"\r"))
            if trace and line not in ("wrs", "T?s", "wfans"):
                log(f"{line!r} -> {out!r}")
            try:
                conn.sendall(out)
            except OSError:
                return


def listen(path):
    if os.path.exists(path):
        os.unlink(path)
    srv = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    srv.bind(path)
    srv.listen(4)
    return srv


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--settings", default=os.path.join(here, "instrument.conf"))
    ap.add_argument("--state", default=os.environ.get("PELDETIX_INSTRUMENT_STATE", "/var/lib/peldetix-instrument"))
    ap.add_argument("--run", default=os.environ.get("PELDETIX_INSTRUMENT_RUN", "/run/peldetix-instrument"))
    ap.add_argument("--trace", action="store_true", help="log every command except the status polls")
    a = ap.parse_args()
    os.makedirs(a.state, exist_ok=True)
    os.makedirs(a.run, exist_ok=True)
    instr = Instrument(Settings(a.settings), Eeprom(os.path.join(a.state, "eeprom.txt")),
                       PrinterFile(os.path.join(a.state, "printer.out")))
    fast = FastPort(instr)
    instr.drm = fast
    main_srv = listen(os.path.join(a.run, "ttyLP0.sock"))
    fast_srv = listen(os.path.join(a.run, "ttyLP2.sock"))

    def accept_main():
        while True:
            c, _ = main_srv.accept()
            threading.Thread(target=serve_command_port, args=(instr, c, a.trace), daemon=True).start()

    def accept_fast():
        while True:
            c, _ = fast_srv.accept()
            fast.attach(c)

    threading.Thread(target=accept_fast, daemon=True).start()
    for link in ("/dev/ttyLP0", "/dev/ttyLP2"):
        threading.Thread(target=keep_line_settings, args=(link,), daemon=True).start()
    log(f"instrument stand-in ready (settings {a.settings}, state {a.state})")
    accept_main()


if __name__ == "__main__":
    main()
