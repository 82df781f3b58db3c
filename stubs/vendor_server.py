#!/usr/bin/env python3
"""Stand-in for the vendor's server, on 127.0.0.1 only.

    python3 stubs/vendor_server.py PORT PROGRAM.exe VERSION

A GET of the update manifest (any path ending in latest.json) answers {version, notes, downloadUrl,
sha256} for PROGRAM.exe offered as VERSION; downloadUrl points back here, where the file is served.
Every licence or trial request is refused (HTTP 403 with a message): no key is accepted and no trial
is granted. Point the program at it with RECOVERY_SERVER=http://127.0.0.1:PORT.
"""
import hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, program, version = int(sys.argv[1]), sys.argv[2], sys.argv[3]
download = "/download/" + os.path.basename(program)

class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path.endswith("latest.json"):
            with open(program, "rb") as f:
                sha256 = hashlib.sha256(f.read()).hexdigest()
            manifest = {"version": version, "notes": "Stand-in release " + version,
                        "downloadUrl": "http://127.0.0.1:%d%s" % (port, download), "sha256": sha256}
            self.answer(200, json.dumps(manifest).encode())
        elif path == download:
            with open(program, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, b'{"message": "Not found."}')

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.answer(403, json.dumps({"ok": False, "message": "The licence service refused this request."}).encode())

ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
