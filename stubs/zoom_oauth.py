#!/usr/bin/env python3
"""Stand-in for Zoom's OAuth server (zoom.us), which the Zoom plug-in signs its users in with, and for the meetings API
(api.zoom.us) that its day view reads.

python3 stubs/zoom_oauth.py PORT ZOOM_USER_ID CLIENT_ID:CLIENT_SECRET...   (PORT 0: a free port; the first line names it)
GET  /oauth/authorize?response_type=code&client_id&redirect_uri&state -> 302 to redirect_uri?code=..&state=.. (the code is
     for ZOOM_USER_ID, the app and that redirect_uri, and is good once); 400 for an unknown app.
POST /oauth/token?grant_type=authorization_code&code&redirect_uri, or ?grant_type=refresh_token&refresh_token, with
     Authorization: Basic base64(id:secret) -> {access_token (a JWT whose claim uid is the Zoom user), expires_in,
     refresh_token}; a refresh gives a new refresh token and the old one stops working. 401 for a wrong id or secret,
     400 for an unknown code or refresh token.
POST  /v2/users/ZOOM_USER_ID/meetings {topic, start_time ("2026-12-10T10:00:00Z"), duration (minutes), agenda, type (2)}
      puts a meeting in for that Zoom user (the run's way in, no token) -> 201 with its id; PATCH /v2/meetings/ID {...}
      changes it -> 204 (404 for an unknown id).
GET   /v2/users/me/meetings?type=scheduled&page_number=N with Authorization: Bearer (a live access token, else 401)
      -> {page_count, page_number, page_size, total_records, meetings:[{uuid, id, topic, start_time, duration, type,
      agenda, join_url}]}: the token's user's meetings by start time, 30 a page.
Map the hosts to it: http.hostMap = ["zoom.us=http://127.0.0.1:PORT", "api.zoom.us=http://127.0.0.1:PORT"].
"""
import base64
import hashlib
import hmac
import json
import math
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlencode, urlsplit

user_id = sys.argv[2]
apps = dict(a.split(":", 1) for a in sys.argv[3:])
codes = {}  # code -> (client id, redirect uri)
refresh_tokens = {}  # refresh token -> client id
access_tokens = {}  # access token -> expiry (time.time())
meetings = {}  # meeting id -> meeting (with its Zoom user as "user")


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def access_token(client_id):
    head = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    body = b64(json.dumps({"uid": user_id, "aud": client_id, "exp": int(time.time()) + 3600}).encode())
    signature = hmac.new(apps[client_id].encode(), f"{head}.{body}".encode(), hashlib.sha256).digest()
    token = f"{head}.{body}.{b64(signature)}"
    access_tokens[token] = time.time() + 3600
    return token


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path == "/v2/users/me/meetings":
            return self.list_meetings(int(query.get("page_number") or 1))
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

    def list_meetings(self, page):
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if access_tokens.get(token, 0) < time.time():
            return self.answer(401, {"code": 124, "message": "Invalid access token."})
        uid = json.loads(base64.urlsafe_b64decode(token.split(".")[1] + "==="))["uid"]
        mine = sorted((m for m in meetings.values() if m["user"] == uid), key=lambda m: m["start_time"])
        items = [{k: v for k, v in m.items() if k != "user"} for m in mine[(page - 1) * 30:page * 30]]
        self.answer(200, {"page_count": math.ceil(len(mine) / 30), "page_number": page, "page_size": 30,
                          "total_records": len(mine), "meetings": items})

    def do_PATCH(self):
        value = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or "{}")
        meeting = meetings.get(urlsplit(self.path).path.removeprefix("/v2/meetings/"))
        if meeting is None:
            return self.answer(404, {"code": 3001, "message": "Meeting does not exist."})
        meeting.update((k, v) for k, v in value.items() if k in ("topic", "start_time", "duration", "agenda", "type"))
        self.send_response(204)
        self.end_headers()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        parts = url.path.split("/")
        if len(parts) == 5 and parts[1:3] == ["v2", "users"] and parts[4] == "meetings":
            value = json.loads(body)
            meeting_id = 80000000000 + len(meetings)
            meetings[str(meeting_id)] = meeting = {
                "uuid": secrets.token_urlsafe(16), "id": meeting_id, "topic": value.get("topic"),
                "start_time": value.get("start_time"), "duration": value.get("duration", 60), "type": value.get("type", 2),
                "agenda": value.get("agenda", ""), "join_url": f"https://zoom.us/j/{meeting_id}", "user": parts[3]}
            return self.answer(201, {k: v for k, v in meeting.items() if k != "user"})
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
