#!/usr/bin/env python3
"""Stand-in for one screen driven by transfer.exe: a display of a given brand and id, with its own
power state and input.

Serial brands run on a pseudo-terminal linked at the path given (a playlist's screen port names
that path; Mono's SerialPort needs ptyserial.so preloaded); brand 40, LG over the network, listens
on 127.0.0.1 at the port that sendLGeth uses (9761).
  LG (brands 8, 9, 10, 40): "ka <id> ff" answers "a <id> OK01x" (on) or "OK00x" (off);
      "ka <id> 00" / "01" switches; "xb <id> FF" answers "b <id> OK<input>x".
  Panasonic (brand 7): STX "AD94;RAD:<id>;QPW" ETX answers "AD94;RAD:<id>;QPW:1" or ":0";
      PON / POF switch; QMI answers ";QMI:<input>".
Every command received is appended to the keep file, one a line.
Usage: display.py BRAND ID (LINK | --tcp) [--power on|off] [--input CODE] [--keep FILE] [--port N]
"""
import argparse
import os
import select
import signal
import socket
import sys
import tty

STX, ETX = b"\x02", b"\x03"


class Display:
    def __init__(self, args):
        self.brand, self.id = args.brand, args.id
        self.on = args.power == "on"
        self.input = args.input
        self.keep = args.keep

    def kept(self, command):
        with open(self.keep, "a") as f:
            f.write(command + "\n")

    def lg(self, command):
        parts = command.split()
        if len(parts) != 3 or not parts[1].isalnum() or int(parts[1], 16) != self.id:
            return None
        code, data = parts[0], parts[2].lower()
        if code == "ka":
            if data != "ff":
                self.on = data == "01"
            return "a %02x OK%sx" % (self.id, "01" if self.on else "00")
        if code == "xb":
            if data != "ff":
                self.input = data
            return "b %02x OK%sx" % (self.id, self.input)
        return "a %02x NG00x" % self.id

    def panasonic(self, frame):
        parts = frame.split(";")
        if len(parts) != 3 or parts[0] != "AD94" or not parts[1][4:].isdigit() or int(parts[1][4:]) != self.id:
            return None
        command = parts[2]
        if command in ("PON", "POF"):
            self.on = command == "PON"
            return frame
        if command == "QPW":
            return frame + (":1" if self.on else ":0")
        if command == "QMI":
            return frame + ":" + self.input
        return frame + ":ER401"

    def answer(self, buffer):
        """Takes the whole commands out of buffer; returns what is left and the bytes to send."""
        out = b""
        while True:
            if self.brand == 7:
                end = buffer.find(ETX)
                if end < 0:
                    return buffer, out
                frame, buffer = buffer[:end].lstrip(STX).decode("ascii", "replace"), buffer[end + 1:]
                self.kept(frame)
                reply = self.panasonic(frame)
                if reply is not None:
                    out += STX + reply.encode("ascii") + ETX
            else:
                ends = [i for i in (buffer.find(b"\r"), buffer.find(b"\n")) if i >= 0]
                if not ends:
                    return buffer, out
                line, buffer = buffer[:min(ends)].decode("ascii", "replace").strip(), buffer[min(ends) + 1:]
                if line:
                    self.kept(line)
                    reply = self.lg(line)
                    if reply is not None:
                        out += reply.encode("ascii")


def serve_pty(display, link):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    try:
        buffer = b""
        while True:
            select.select([master], [], [])
            buffer, out = display.answer(buffer + os.read(master, 1024))
            if out:
                os.write(master, out)
    finally:
        os.remove(link)


def serve_tcp(display, port):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(5)
    while True:
        conn, _ = server.accept()
        with conn:
            conn.settimeout(5)
            buffer, out = b"", b""
            try:
                while not out:
                    data = conn.recv(1024)
                    if not data:
                        break
                    buffer, out = display.answer(buffer + data)
                conn.sendall(out)
            except OSError:
                pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("brand", type=int)
    parser.add_argument("id", type=int)
    parser.add_argument("link", nargs="?")
    parser.add_argument("--tcp", action="store_true")
    parser.add_argument("--port", type=int, default=9761)
    parser.add_argument("--power", choices=("on", "off"), default="off")
    parser.add_argument("--input", default="90")
    parser.add_argument("--keep")
    args = parser.parse_args()
    args.keep = args.keep or "display-%d-%d.log" % (args.brand, args.id)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    display = Display(args)
    if args.tcp:
        serve_tcp(display, args.port)
    else:
        serve_pty(display, args.link)


if __name__ == "__main__":
    main()
