#!/usr/bin/env python3
"""Stand-in for the vendor's error-report service, where the web application's errors go.

python3 stubs/error_report_service.py PORT   (PORT 0: a free port; the first line printed names it)
POST /save (any path) with an XML report -> 200, the report is kept; without a body -> 400.
GET /reports -> the reports kept so far, as a JSON list of strings.
Point the server at it: serviceUrls.errorReportService = http://127.0.0.1:PORT.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

reports = []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if not body.strip():
            self.answer(400, "No report.")
            return
        reports.append(body)
        self.answer(200, "")

    def do_GET(self):
        if self.path == "/reports":
            self.answer(200, json.dumps(reports), "application/json")
        else:
            self.answer(404, "")

    def end_headers(self):
        # Each answer closes its connection, so that no client sends a next request on it.
        self.send_header("Connection", "close")
        super().end_headers()

    def answer(self, status, text, content_type="text/plain"):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("Listening on: http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
