#!/usr/bin/env python3
"""Stand-in for the sensor on Velvalor's serial port (COM5).

Opens a pseudo-terminal, links it at the path given (Mono opens a relative port name such as
COM5 in its working folder), and writes one frame for each argument:
STX, size, type, payload, ETX, checksum (the low byte of size + type + payload).
  80:23       type 0x80 with the byte 23
  81:text     type 0x81: millis 0, the length, then the text
  bad:80:23   the same frame with a wrong checksum
After the frames it holds the line open until it is terminated, then removes the link.
Usage: sensor.py LINK [--delay SECONDS] FRAME...
"""
import os
import signal
import sys
import time
import tty


def frame(spec):
    bad = spec.startswith("bad:")
    if bad:
        spec = spec[4:]
    kind, value = spec.split(":", 1)
    kind = int(kind, 16)
    if kind == 0x81:
        payload = bytes([0, len(value)]) + value.encode("ascii")
    else:
        payload = bytes([int(value)])
    size = len(payload) + 1
    checksum = (size + kind + sum(payload) + (1 if bad else 0)) & 0xFF
    return bytes([0x02, size, kind]) + payload + bytes([0x03, checksum])


def main(argv):
    link, frames, delay = argv[0], [], 2.0
    args = iter(argv[1:])
    for a in args:
        if a == "--delay":
            delay = float(next(args))
        else:
            frames.append(frame(a))
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        time.sleep(delay)
        for f in frames:
            os.write(master, f)
            time.sleep(0.5)
        while True:
            time.sleep(1)
    finally:
        os.remove(link)


if __name__ == "__main__":
    main(sys.argv[1:])
