#!/usr/bin/env python3
"""Stand-in for the player backend (API paths /<api_ver>/player/...) and its file server (/videos/...).

Serves on loopback from a data folder (default: stubs/backend beside this file):
  alive.xml        the settings that alive answers with; <playlist/> and <playlist_week/> are added
                   when day/datos.xml or week/week.tstamp is newer than the player's xml_day / xml_week
  day/             datos.xml and any *_data.xml, zipped for download_playlist ({server} in them
                   becomes this server's host:port)
  week/            week.tstamp and the day files <n>.xml, zipped for download_playlist_week
  files/           the files served under /videos/, /videos/originales/ and /videos/plantillas/<p>/<t>/
  action           the management action (0 when the file is missing)
  queue/*.json     screen commands (DeviceCommand JSON), handed out one a request in name order
  kept/            what the player sent: <call>.log (one JSON line a request) and its uploads
Usage: backend.py [--port 18080] [--data DIR] [--upgrade PATH_TO_upd.exe]
"""
import argparse
import io
import json
import os
import re
import urllib.parse
import xml.etree.ElementTree as ET
import zipfile
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
KEPT_OK = ("screen_command_response", "status", "errors", "devices/log", "stats/json",
           "stats/errors/json", "library", "downloaded", "downloading")


class Backend(BaseHTTPRequestHandler):
    data = None
    upgrade = None

    def path_in(self, *parts):
        return os.path.join(self.data, *parts)

    def keep(self, call, fields):
        os.makedirs(self.path_in("kept"), exist_ok=True)
        with open(self.path_in("kept", call.replace("/", "_") + ".log"), "a") as log:
            log.write(json.dumps(fields) + "\n")

    def answer(self, body, status=200, head_only=False, extra=None):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        for key, value in (extra or {}).items():
            self.send_header(key, value)
        self.end_headers()
        if not head_only:
            self.wfile.write(body)

    def read_file(self, path):
        with open(path, "rb") as f:
            return f.read()

    def zipped(self, folder):
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w") as z:
            for name in sorted(os.listdir(folder)):
                text = self.read_file(os.path.join(folder, name)).replace(b"{server}", self.headers["Host"].encode())
                z.writestr(name, text)
        return buf.getvalue()

    def version(self, name):
        try:
            if name == "day":
                return int(ET.parse(self.path_in("day", "datos.xml")).getroot().get("version"))
            return int(self.read_file(self.path_in("week", "week.tstamp")).split()[0])
        except (OSError, ValueError, TypeError, IndexError):
            return 0

    def file(self, head_only):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        name = re.sub(r"^/videos/(originales/)?", "", path)
        full = os.path.normpath(self.path_in("files", name))
        if not full.startswith(self.path_in("files") + os.sep) or not os.path.isfile(full):
            return self.answer("not found", 404)
        body = self.read_file(full)
        match = re.match(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if match and int(match.group(1)) < len(body):
            start = int(match.group(1))
            return self.answer(body[start:], 206, head_only, {
                "Content-Range": "bytes %d-%d/%d" % (start, len(body) - 1, len(body))})
        self.answer(body, 200, head_only)

    def do_HEAD(self):
        self.file(True)

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path.startswith("/videos/"):
            return self.file(False)
        call = re.sub(r"^/[^/]+/player/", "", path)
        self.keep(call.split("/")[0], {"path": path})
        if call.startswith("download_playlist_week/"):
            return self.answer(self.zipped(self.path_in("week")))
        if call.startswith("download_playlist/"):
            return self.answer(self.zipped(self.path_in("day")))
        if call.startswith("upgrade/"):
            return self.answer(self.read_file(self.upgrade))
        self.answer("not found", 404)

    def do_POST(self):
        path = urllib.parse.urlsplit(self.path).path
        call = re.sub(r"^/[^/]+/player/", "", path)
        length = int(self.headers.get("Content-Length", 0))
        if call.startswith("screenshot/"):
            head = ("Content-Type: " + self.headers["Content-Type"] + "\r\n\r\n").encode("ascii")
            part = BytesParser().parsebytes(head + self.rfile.read(length)).get_payload()[0]
            os.makedirs(self.path_in("kept"), exist_ok=True)
            target = self.path_in("kept", call.replace("/", "_") + "_" + os.path.basename(part.get_filename()))
            with open(target, "wb") as f:
                f.write(part.get_payload(decode=True))
            self.keep("screenshot", {"path": path, "file": target})
            return self.answer("ok")
        raw = self.rfile.read(length).decode("ascii", "replace")
        fields = {}
        for pair in raw.split("&"):
            key, _, value = pair.partition("=")
            fields.setdefault(urllib.parse.unquote_plus(key), []).append(urllib.parse.unquote_plus(value))
        fields = {k: v[0] if len(v) == 1 else v for k, v in fields.items()}
        self.keep(call, fields)
        if call == "register":
            return self.answer(str(int(fields.get("id", "0")) or 1))
        if call == "alive":
            reply = self.read_file(self.path_in("alive.xml")).decode("utf-8").strip()
            extra = ""
            if self.version("day") > int(fields.get("xml_day", "0")):
                extra += "<playlist/>"
            if self.version("week") > int(fields.get("xml_week", "0")):
                extra += "<playlist_week/>"
            return self.answer(re.sub(r"</(\w+)>$", extra + r"</\1>", reply))
        if call == "management":
            try:
                action = int(self.read_file(self.path_in("action")))
            except (OSError, ValueError):
                action = 0
            return self.answer("<mtv><action>%d</action></mtv>" % action)
        if call == "screen_command_request":
            queue = self.path_in("queue")
            names = sorted(os.listdir(queue)) if os.path.isdir(queue) else []
            if not names:
                return self.answer("")
            body = self.read_file(os.path.join(queue, names[0]))
            os.remove(os.path.join(queue, names[0]))
            return self.answer(body)
        if call in KEPT_OK:
            return self.answer("ok")
        self.answer("not found", 404)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--data", default=os.path.join(HERE, "backend"))
    parser.add_argument("--upgrade", default=os.path.join(HERE, "..", "003_upd", "bin", "Debug", "net48", "upd.exe"))
    args = parser.parse_args()
    Backend.data = os.path.abspath(args.data)
    Backend.upgrade = args.upgrade
    ThreadingHTTPServer(("127.0.0.1", args.port), Backend).serve_forever()


if __name__ == "__main__":
    main()
