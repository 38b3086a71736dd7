#!/usr/bin/env python3
"""Stand-in for Zoom's OAuth server (zoom.us), which the Zoom plug-in (Z2) signs its users in with.

python3 stubs/zoom_oauth.py PORT ZOOM_USER_ID CLIENT_ID:CLIENT_SECRET...   (PORT 0: a free port; the first line names it)
GET  /oauth/authorize?response_type=code&client_id&redirect_uri&state -> 302 to redirect_uri?code=..&state=.. (the code is
     for ZOOM_USER_ID, the app and that redirect_uri, and is good once); 400 for an unknown app.
POST /oauth/token?grant_type=authorization_code&code&redirect_uri, or ?grant_type=refresh_token&refresh_token, with
     Authorization: Basic base64(id:secret) -> {access_token (a JWT whose claim uid is the Zoom user), expires_in,
     refresh_token}; a refresh gives a new refresh token and the old one stops working. 401 for a wrong id or secret,
     400 for an unknown code or refresh token.
Map the host to it: http.hostMap = ["zoom.us=http://127.0.0.1:PORT"].
"""
import base64
import hashlib
import hmac
import json
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlencode, urlsplit

user_id = sys.argv[2]
apps = dict(a.split(":", 1) for a in sys.argv[3:])
codes = {}  # code -> (client id, redirect uri)
refresh_tokens = {}  # refresh token -> client id


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def access_token(client_id):
    head = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    body = b64(json.dumps({"uid": user_id, "aud": client_id, "exp": int(time.time()) + 3600}).encode())
    signature = hmac.new(apps[client_id].encode(), f"{head}.{body}".encode(), hashlib.sha256).digest()
    return f"{head}.{body}.{b64(signature)}"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path != "/oauth/authorize":
            return self.answer(404, None)
        if query.get("client_id") not in apps or query.get("response_type") != "code" or not query.get("redirect_uri"):
            return self.answer(400, {"error": "invalid_request"})
        code = secrets.token_urlsafe(16)
        codes[code] = (query["client_id"], query["redirect_uri"])
        self.send_response(302)
        self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path != "/oauth/token":
            return self.answer(404, None)
        try:
            client_id, secret = base64.b64decode(self.headers.get("Authorization", "").removeprefix("Basic ")).decode().split(":", 1)
        except ValueError:
            client_id, secret = None, None
        if apps.get(client_id) != secret or secret is None:
            return self.answer(401, {"reason": "Invalid client_id or client_secret", "error": "invalid_client"})
        grant = query.get("grant_type")
        if grant == "authorization_code" and codes.get(query.get("code")) == (client_id, query.get("redirect_uri")):
            del codes[query["code"]]
        elif grant == "refresh_token" and refresh_tokens.get(query.get("refresh_token")) == client_id:
            del refresh_tokens[query["refresh_token"]]
        else:
            return self.answer(400, {"reason": "Invalid authorization code or refresh token", "error": "invalid_grant"})
        refresh_token = secrets.token_urlsafe(24)
        refresh_tokens[refresh_token] = client_id
        self.answer(200, {"access_token": access_token(client_id), "token_type": "bearer", "expires_in": 3599,
                          "refresh_token": refresh_token, "scope": "meeting:read"})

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
