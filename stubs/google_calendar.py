#!/usr/bin/env python3
"""Stand-in for Google's OAuth server (accounts.google.com, oauth2.googleapis.com) and Calendar API v3 (www.googleapis.com),
which the Google Calendar plug-in signs its users in with and reads the events from. One Google account.

python3 stubs/google_calendar.py PORT CLIENT_ID:CLIENT_SECRET...   (PORT 0: a free port; the first line names it)
GET  /o/oauth2/v2/auth?response_type=code&client_id&redirect_uri&scope&state -> 302 to redirect_uri?code=..&state=.. (the
     code is for the client and that redirect_uri, good once); 400 for an unknown client.
POST /token (form client_id, client_secret, and code, redirect_uri, grant_type=authorization_code, or refresh_token,
     grant_type=refresh_token) -> {access_token, expires_in, refresh_token (the code grant only), token_type}; 401 for a
     wrong client or secret, 400 for an unknown code or refresh token.
POST /calendar/v3/users/me/calendarList {id, summary, colorId, description} and
POST /calendar/v3/calendars/ID/events {id (optional), summary, description, start: {dateTime} or {date}, end: ...} put a
     calendar and an event in (the run's way in, no token) -> 201.
GET  /calendar/v3/users/me/calendarList, /calendar/v3/colors, /calendar/v3/calendars/ID/events?timeMin&timeMax with
     Authorization: Bearer (a live access token, else 401): the calendars (backgroundColor of their colorId), the calendar
     colors, the events that overlap timeMin..timeMax (all-day dates as UTC days); 404 for an unknown calendar.
Map the hosts to it: http.hostMap = ["accounts.google.com=URL", "oauth2.googleapis.com=URL", "www.googleapis.com=URL"].
"""
import json
import secrets
import sys
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlencode, urlsplit

apps = dict(a.split(":", 1) for a in sys.argv[2:])
colors = {"1": "#ac725e", "2": "#d06b64", "7": "#42d692", "9": "#7bd148", "14": "#9fc6e7"}
codes = {}  # code -> (client id, redirect uri)
refresh_tokens = {}  # refresh token -> client id
access_tokens = {}  # access token -> expiry (time.time())
calendars = {}  # id -> calendar list entry
events = {}  # calendar id -> [event]


def moment(value):
    """An event time (dateTime or date) or a query time as an aware datetime."""
    text = value.get("dateTime") or value.get("date") if isinstance(value, dict) else value
    parsed = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return parsed if parsed.tzinfo else parsed.replace(tzinfo=timezone.utc)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path == "/o/oauth2/v2/auth":
            if query.get("client_id") not in apps or query.get("response_type") != "code" or not query.get("redirect_uri"):
                return self.answer(400, {"error": "invalid_request"})
            code = secrets.token_urlsafe(16)
            codes[code] = (query["client_id"], query["redirect_uri"])
            self.send_response(302)
            self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        if access_tokens.get(self.headers.get("Authorization", "").removeprefix("Bearer "), 0) < time.time():
            return self.answer(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
        if url.path == "/calendar/v3/users/me/calendarList":
            return self.answer(200, {"kind": "calendar#calendarList", "items": list(calendars.values())})
        if url.path == "/calendar/v3/colors":
            return self.answer(200, {"kind": "calendar#colors", "calendar": {k: {"background": v, "foreground": "#1d1d1d"} for k, v in colors.items()}})
        parts = url.path.split("/")
        if len(parts) == 6 and parts[1:4] == ["calendar", "v3", "calendars"] and parts[5] == "events":
            calendar_id = unquote(parts[4])
            if calendar_id not in calendars:
                return self.answer(404, {"error": {"code": 404, "message": "Not Found"}})
            low, high = moment(query.get("timeMin", "0001-01-01T00:00:00Z")), moment(query.get("timeMax", "9999-12-31T00:00:00Z"))
            items = [e for e in events[calendar_id] if moment(e["end"]) > low and moment(e["start"]) < high]
            return self.answer(200, {"kind": "calendar#events", "items": sorted(items, key=lambda e: moment(e["start"]))})
        self.answer(404, None)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urlsplit(self.path).path
        parts = path.split("/")
        if path == "/calendar/v3/users/me/calendarList":
            value = json.loads(body)
            color = value.get("colorId", "1")
            calendars[value["id"]] = {"kind": "calendar#calendarListEntry", "id": value["id"], "summary": value.get("summary"),
                                      "description": value.get("description"), "colorId": color, "backgroundColor": colors[color]}
            events.setdefault(value["id"], [])
            return self.answer(201, calendars[value["id"]])
        if len(parts) == 6 and parts[1:4] == ["calendar", "v3", "calendars"] and parts[5] == "events":
            value = json.loads(body)
            event = {"kind": "calendar#event", "id": value.get("id") or secrets.token_hex(8), "summary": value.get("summary"),
                     "description": value.get("description"), "start": value["start"], "end": value["end"]}
            events[unquote(parts[4])].append(event)
            return self.answer(201, event)
        if path != "/token":
            return self.answer(404, None)
        form = dict(parse_qsl(body.decode()))
        client_id = form.get("client_id")
        if client_id not in apps or apps[client_id] != form.get("client_secret"):
            return self.answer(401, {"error": "invalid_client", "error_description": "Unauthorized"})
        grant = form.get("grant_type")
        answer = {"token_type": "Bearer", "expires_in": 3599, "scope": "https://www.googleapis.com/auth/calendar.readonly"}
        if grant == "authorization_code" and codes.get(form.get("code")) == (client_id, form.get("redirect_uri")):
            del codes[form["code"]]
            answer["refresh_token"] = secrets.token_urlsafe(24)
            refresh_tokens[answer["refresh_token"]] = client_id
        elif grant != "refresh_token" or refresh_tokens.get(form.get("refresh_token")) != client_id:
            return self.answer(400, {"error": "invalid_grant", "error_description": "Bad Request"})
        answer["access_token"] = secrets.token_urlsafe(24)
        access_tokens[answer["access_token"]] = time.time() + 3599
        self.answer(200, answer)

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
