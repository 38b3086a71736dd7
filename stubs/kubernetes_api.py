#!/usr/bin/env python3
"""Stand-in for the Kubernetes API server's pod query, which the database lock (Database/Locking) asks whether a pod lives.

python3 stubs/kubernetes_api.py PORT [POD=PHASE ...]   (PORT 0: a free port; the first line printed names it)
GET /api/v1/namespaces/NS/pods?fieldSelector=metadata.name=POD -> a PodList with that pod (its phase) or none.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

pods = dict(a.split("=", 1) for a in sys.argv[2:])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        if len(parts) != 5 or parts[:2] != ["api", "v1"] or parts[2] != "namespaces" or parts[4] != "pods":
            self.answer(404, {"kind": "Status", "apiVersion": "v1", "status": "Failure", "code": 404})
            return
        selector = parse_qs(url.query).get("fieldSelector", [""])[0]
        names = [selector.split("=", 1)[1]] if selector.startswith("metadata.name=") else list(pods)
        items = [{"metadata": {"name": name, "namespace": parts[3]}, "status": {"phase": pods[name]}}
                 for name in names if name in pods]
        self.answer(200, {"kind": "PodList", "apiVersion": "v1", "metadata": {}, "items": items})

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
