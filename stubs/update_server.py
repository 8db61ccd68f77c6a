#!/usr/bin/env python3
"""Stand-in for the update server that update.exe talks to (the real server is not part of
this project). Serves releases from a folder: RELEASES_DIR/<app>/<version>.zip, with
<version>.txt beside it as the release notes when there.

    python3 stubs/update_server.py RELEASES_DIR PORT

Listens on 127.0.0.1 only. Accepts the absolute-form request target that a client sends
through a proxy, so http_proxy=http://127.0.0.1:PORT points update.exe's http://update.example
at it."""
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

RELEASES_DIR = None


def version_key(version):
    return tuple(int(part) for part in version.split("."))


def route(target):
    """Returns the path's parts after /api/, e.g. ['app', 'check-update']."""
    parts = [unquote(p) for p in urlsplit(target).path.split("/") if p]
    return parts[1:] if parts[:1] == ["api"] else []


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body=b"", content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def app_dir(self, app):
        path = os.path.join(RELEASES_DIR, app)
        return path if os.path.isdir(path) else None

    def do_POST(self):
        parts = route(self.path)
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if len(parts) != 2 or parts[1] != "check-update":
            return self.send(404)
        app_dir = self.app_dir(parts[0])
        if app_dir is None:
            return self.send(401)
        versions = [name[:-4] for name in os.listdir(app_dir) if name.endswith(".zip")]
        latest = max(versions, key=version_key, default=None)
        needs_update = latest is not None and version_key(latest) > version_key(request["currentVersion"])
        answer = {"success": True, "needsUpdate": needs_update, "latestVersion": latest, "updateInfo": None}
        if needs_update:
            zip_path = os.path.join(app_dir, latest + ".zip")
            with open(zip_path, "rb") as f:
                data = f.read()
            notes_path = os.path.join(app_dir, latest + ".txt")
            notes = open(notes_path, encoding="utf-8").read() if os.path.isfile(notes_path) else ""
            answer["updateInfo"] = {"version": latest, "fileName": latest + ".zip", "fileSize": len(data),
                                    "checksum": hashlib.sha256(data).hexdigest(),
                                    "releaseNotes": notes, "isZipFile": True}
        self.send(200, json.dumps(answer).encode("utf-8"))

    def do_GET(self):
        parts = route(self.path)
        if len(parts) != 4 or parts[1:3] != ["download", "version"]:
            return self.send(404)
        app_dir = self.app_dir(parts[0])
        if app_dir is None:
            return self.send(401)
        zip_path = os.path.join(app_dir, parts[3] + ".zip")
        if not os.path.isfile(zip_path):
            return self.send(404)
        with open(zip_path, "rb") as f:
            self.send(200, f.read(), "application/zip")


if __name__ == "__main__":
    RELEASES_DIR = sys.argv[1]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
