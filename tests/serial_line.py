#!/usr/bin/env python3
"""Test helper: a serial line that sends the given hex pieces, 0.3 s apart, a second after it links
its pseudo-terminal at LINK (so a reader has opened it); then holds the line until terminated.
Usage: serial_line.py LINK HEX...
"""
import os
import signal
import sys
import time
import tty

master, slave = os.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), sys.argv[1])
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    time.sleep(1)
    for piece in sys.argv[2:]:
        os.write(master, bytes.fromhex(piece))
        time.sleep(0.3)
    while True:
        time.sleep(1)
finally:
    os.remove(sys.argv[1])
