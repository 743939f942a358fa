#!/usr/bin/env python3
"""Stand-in for the remote update file server that the Monitor (UpdateApp) asks.

Not the real server: a small local replacement computed from a folder of releases,
one sub-folder per version, holding the installer file:

    releases/1.0.0.5/ZalmeZa.Service.Setup.exe
    releases/1.0.0.6/ZalmeZa.Service.Setup.exe   (+ an empty file named "disabled" to disable it)

GET /files/{system}/{version}/{client}/{site}?clientName=...  -> [FileData] of the newest release
GET /download/{version}/{file}                                -> the installer's bytes

Usage: update_file_server.py RELEASES_FOLDER [PORT]   (binds 127.0.0.1, port 6070 by default)
"""
import datetime, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

RELEASES = os.path.abspath(sys.argv[1])
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 6070


def version_key(name):
    return [int(part) if part.isdigit() else -1 for part in name.split(".")]


def newest_release(system):
    versions = [d for d in os.listdir(RELEASES) if os.path.isdir(os.path.join(RELEASES, d))]
    if not versions:
        return []
    version = max(versions, key=version_key)
    folder = os.path.join(RELEASES, version)
    files = sorted(f for f in os.listdir(folder) if f != "disabled")
    if not files:
        return []
    path = os.path.join(folder, files[0])
    return [{
        "Id": 1,
        "System": int(system),
        "FileName": files[0],
        "Version": version,
        "Size": os.path.getsize(path),
        "Description": f"Release {version}",
        "LastUpdateOn": datetime.datetime.fromtimestamp(os.path.getmtime(path)).isoformat(),
        "Enabled": 0 if os.path.exists(os.path.join(folder, "disabled")) else 1,
        "Url": f"http://127.0.0.1:{PORT}/download/{version}/{files[0]}",
    }]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = [unquote(p) for p in urlparse(self.path).path.strip("/").split("/")]
        if len(parts) >= 2 and parts[0] == "files":
            self.reply(200, json.dumps(newest_release(parts[1])).encode(), "application/json")
        elif len(parts) == 3 and parts[0] == "download" and os.path.isfile(os.path.join(RELEASES, parts[1], parts[2])):
            with open(os.path.join(RELEASES, parts[1], parts[2]), "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        else:
            self.reply(404, b"not found", "text/plain")

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    print(f"Update file server stand-in on http://127.0.0.1:{PORT}, releases in {RELEASES}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
