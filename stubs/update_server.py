#!/usr/bin/env python3
"""Stand-in for the vendor's update server (updates.example), which the version check asks for the newest server.

python3 stubs/update_server.py PORT [VERSION ...]   (PORT 0: a free port; the first line printed names it)
GET /ServerVersions/Latest?... -> the newest of the VERSIONs as a JSON string (null without any); each query is kept.
GET /queries                  -> the queries got so far, as a JSON list of objects.
Map the host to it: http.hostMap = ["updates.example=http://127.0.0.1:PORT"].
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

versions = sys.argv[2:]
queries = []


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.lower() == "/serverversions/latest":
            queries.append(dict(parse_qsl(url.query)))
            newest = max(versions, key=lambda v: [int(p) for p in v.split(".")], default=None)
            self.answer(200, newest)
        elif url.path == "/queries":
            self.answer(200, queries)
        else:
            self.answer(404, None)

    def end_headers(self):
        # Each answer closes its connection, so that no client sends a next request on it.
        self.send_header("Connection", "close")
        super().end_headers()

    def answer(self, status, value):
        body = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("Listening on: http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
