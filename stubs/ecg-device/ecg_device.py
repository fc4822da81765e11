#!/usr/bin/env python3
"""Stand-in for the P1 USB ECG module (the virtual COM port read by ECGAcquisitor.cs and probed by
ZALRINIXModuleDetector.cs).

It opens a pseudo-terminal, prints the slave path on the first line of stdout (and with --link
makes a symlink to it), and streams the module's packets unprompted at 500 samples/s, in bursts
about every 10 ms against a monotonic clock. The signal is a synthetic 8-lead ECG (I, II, V1..V6)
computed per sample: Gaussian P, Q, R, S and T waves per lead at the rate given by --hr.

Byte stream (device -> host):
  data packet  0x81 + 19 payload bytes, one sample of 8 leads. The 16-byte plaintext
               flag1, flag2, then leads 0..7 as 14-bit codes (8192 + uV, clamped 0..16383),
               MSB first, back to back, is spread 7 bits per byte, MSB first, over payload
               bits 6..0 (byte 18 carries the last 2 bits in bits 6..5). No cipher. This is the
               packing ZALRINIXDecoder.dll (stubs/native/ZALRINIXDecoder.c) unpacks.
               flag1 = lead-off mask bits 8..1; flag2: b7 lead-off bit 0, b6 pace,
               b5 saturation bit 0, b4 saturation bit 1, b2 user event.
  version      0x81, major<<1, minor<<1, (-2*(major+minor)) & 0xFF, sent (before the next data
               packet) each time the host's request 0x81 'V' 'r' '8' arrives.
  start event  0x81 's' 'a' ',' (the module's start button), before the next data packet:
               --start-after SEC after the first version request, and on SIGUSR1.
SIGUSR2 sets the user-event flag in the next packet. While nobody reads the port, unread data
beyond 0.2 s is dropped (whole frames), so a host that opens it later starts near the present.

    python3 ecg_device.py --link /tmp/ttyECG --hr 72
"""
import argparse
import fcntl
import math
import os
import select
import signal
import struct
import sys
import termios
import time
import tty

FS = 500
HELLO = bytes([0x81, ord("V"), ord("r"), ord("8")])
START_EVENT = bytes([0x81, ord("s"), ord("a"), ord(",")])
STALE_LIMIT = 2000  # unread bytes (0.2 s) in the pty: nobody is reading, so they are dropped

# Waves: centre (s from the R peak; T is scaled by sqrt(RR)), width sigma (s), and amplitude in
# uV for the leads I, II, V1, V2, V3, V4, V5, V6. Lead II = I + III, so III, aVR, aVL and aVF
# derived by the host come out plausible (QRS axis about 60 degrees).
WAVES = (
    ("P", -0.160, 0.022, (60, 120, 50, 70, 70, 70, 70, 60)),
    ("Q", -0.028, 0.008, (-40, -60, 0, 0, -20, -50, -70, -60)),
    ("R", 0.000, 0.010, (600, 1200, 250, 500, 900, 1400, 1300, 1000)),
    ("S", 0.028, 0.009, (-100, -200, -900, -1300, -800, -500, -250, -150)),
    ("T", 0.300, 0.045, (200, 300, 80, 400, 450, 400, 300, 250)),
)


def ecg_sample(t, rr):
    """uV of the 8 leads at time t (s); beats are at k*rr + 0.2."""
    values = [0.0] * 8
    k = math.floor((t - 0.2) / rr)
    for beat in (k - 1, k, k + 1):
        dt = t - (beat * rr + 0.2)
        for name, centre, sigma, amps in WAVES:
            if name == "T":
                centre *= math.sqrt(rr)
            x = (dt - centre) / sigma
            if -6.0 < x < 6.0:
                g = math.exp(-0.5 * x * x)
                for lead in range(8):
                    values[lead] += amps[lead] * g
    return values


def pack_packet(flag1, flag2, codes):
    """0x81 + 19 payload bytes, plain 7-bit packing of the 128-bit plaintext."""
    v = (flag1 & 0xFF) << 8 | (flag2 & 0xFF)
    for code in codes:
        v = (v << 14) | (code & 0x3FFF)
    v <<= 5  # 128 bits -> 133 = 19 * 7
    payload = bytes((v >> (133 - 7 * (i + 1))) & 0x7F for i in range(19))
    return b"\x81" + payload


def version_reply(major, minor):
    return bytes([0x81, major << 1, minor << 1, (-2 * (major + minor)) & 0xFF])


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the P1 USB ECG module: streams its packets on a pseudo-terminal.")
    ap.add_argument("--hr", type=float, default=60.0, help="heart rate, beats/min (default 60)")
    ap.add_argument("--lead-off", type=lambda s: int(s, 0), default=0,
                    help="9-bit lead-off mask the module reports (default 0)")
    ap.add_argument("--saturation", type=int, default=0, choices=range(4),
                    help="saturation bits reported (bit 0, bit 1; default 0)")
    ap.add_argument("--pace", action="store_true", help="set the pace flag 50 ms before each R peak")
    ap.add_argument("--version", default="1.0", help="module version MAJOR.MINOR, each 0..63, major > 0")
    ap.add_argument("--start-after", type=float, default=None,
                    help="send one start event this many seconds after the first version request")
    ap.add_argument("--duration", type=float, default=0.0, help="stop after this many seconds (0 = never)")
    ap.add_argument("--link", help="make a symlink at this path to the pty slave")
    args = ap.parse_args()

    major, minor = (int(x) for x in args.version.split("."))
    if not (0 < major < 64 and 0 <= minor < 64):
        ap.error("--version: major 1..63, minor 0..63")
    if not 0 <= args.lead_off < 512:
        ap.error("--lead-off: 0..511")
    if not 10 <= args.hr <= 400:
        ap.error("--hr: 10..400")

    master, slave = os.openpty()
    # Raw, so no echo and no CR/LF translation before the host opens the port. The device keeps
    # the slave open, so the pty survives the host closing and reopening it.
    tty.setraw(slave, termios.TCSANOW)
    os.set_blocking(master, False)
    slave_path = os.ttyname(slave)
    if args.link:
        if os.path.islink(args.link):
            os.unlink(args.link)
        os.symlink(slave_path, args.link)
    print(slave_path, flush=True)

    state = {"start": 0, "event": False, "stop": False}
    signal.signal(signal.SIGUSR1, lambda *_: state.__setitem__("start", state["start"] + 1))
    signal.signal(signal.SIGUSR2, lambda *_: state.__setitem__("event", True))
    signal.signal(signal.SIGTERM, lambda *_: state.__setitem__("stop", True))
    signal.signal(signal.SIGINT, lambda *_: state.__setitem__("stop", True))

    rr = 60.0 / args.hr
    pace_offset = 0.2 - 0.05  # pace flag 50 ms before each R peak
    flag1 = (args.lead_off >> 1) & 0xFF
    flag2_base = ((args.lead_off & 1) << 7) | ((args.saturation & 1) << 5) | (((args.saturation >> 1) & 1) << 4)
    inbox = b""
    pending = bytearray()
    replies = []
    start_at = None
    last_pace = math.floor(-pace_offset / rr)
    t0 = time.monotonic()
    sent = 0

    try:
        while not state["stop"]:
            now = time.monotonic()
            if args.duration and now - t0 >= args.duration:
                break
            if start_at is not None and now >= start_at:
                state["start"] += 1
                start_at = None

            due = int((now - t0) * FS) - sent
            if due > 0:
                frames = bytearray()
                while state["start"] > 0:
                    replies.append(START_EVENT)
                    state["start"] -= 1
                for reply in replies:
                    frames += reply
                replies.clear()
                for _ in range(due):
                    t = sent / FS
                    flag2 = flag2_base
                    if args.pace:
                        beat = math.floor((t - pace_offset) / rr)
                        if beat != last_pace:
                            flag2 |= 0x40
                            last_pace = beat
                    if state["event"]:
                        flag2 |= 0x04
                        state["event"] = False
                    codes = [min(16383, max(0, 8192 + int(round(v)))) for v in ecg_sample(t, rr)]
                    frames += pack_packet(flag1, flag2, codes)
                    sent += 1
                pending += frames
            if pending:
                try:
                    n = os.write(master, pending)
                    del pending[:n]
                except (BlockingIOError, OSError):
                    pass
            unread = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]
            if unread > STALE_LIMIT:
                # No reader: drop what waits (whole frames, as pending goes too), so a host that
                # opens the port later gets at most 0.2 s of old samples.
                termios.tcflush(slave, termios.TCIFLUSH)
                pending.clear()

            timeout = max(0.0, t0 + (sent + 5) / FS - time.monotonic())
            try:
                ready, _, _ = select.select([master], [], [], timeout)
            except InterruptedError:
                continue
            if ready:
                try:
                    inbox += os.read(master, 256)
                except (BlockingIOError, OSError):
                    pass
                while HELLO in inbox:
                    inbox = inbox[inbox.index(HELLO) + len(HELLO):]
                    replies.append(version_reply(major, minor))
                    if start_at is None and args.start_after is not None:
                        start_at = time.monotonic() + args.start_after
                        args.start_after = None
                inbox = inbox[-3:]
    finally:
        if args.link and os.path.islink(args.link):
            os.unlink(args.link)


if __name__ == "__main__":
    sys.exit(main())
