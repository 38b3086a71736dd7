#!/usr/bin/env python3
"""Stand-in for Jira Cloud (auth.atlassian.com, api.atlassian.com), which the Jira settings sign in to and read.

python3 stubs/jira_cloud.py PORT CLIENT_ID:CLIENT_SECRET [ITEM]...   (PORT 0: a free port; the first line names it)
ITEM: project=ID:KEY:NAME (project=ID:KEY:NAME:nobrowse: the user has no permission in it), status=ID:NAME,
      issue=KEY:STATUS_ID[:ASSIGNEE] (its project is the key's prefix), expires=SECONDS (access tokens' lifetime, 3600).
GET  /authorize?client_id&redirect_uri&response_type=code&state -> 302 to redirect_uri?code=..&state=.. (good once, for
     that app and redirect_uri); 400 for an unknown app.
POST /oauth/token JSON {grant_type: authorization_code, client_id, client_secret, code, redirect_uri} or {grant_type:
     refresh_token, client_id, client_secret, refresh_token} -> {access_token, expires_in, refresh_token, scope}; a refresh
     gives a new refresh token and the old one stops working. 401 for a wrong client, 403 for an unknown code or token.
GET  /oauth/token/accessible-resources (Bearer) -> [{id: the cloud id, name, url, scopes}]
GET  /ex/jira/CLOUD_ID/rest/api/3/project | mypermissions?projectKey&permissions | status |
     search?jql&startAt&maxResults (jql: clauses `project|status|issue|key in (..)`, `assignee = '..'` joined by `and`)
     -> the projects, {permissions: {KEY: {key, havePermission}}}, the statuses, {startAt, maxResults, total, issues}.
401 without a valid access token. Map both hosts to it:
http.hostMap = ["auth.atlassian.com=http://127.0.0.1:PORT", "api.atlassian.com=http://127.0.0.1:PORT"].
"""
import json
import re
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlencode, urlsplit

CLOUD_ID = "11111111-2222-3333-4444-555555555555"
client_id, client_secret = sys.argv[2].split(":", 1)
items = [a.split("=", 1) for a in sys.argv[3:]]
projects = [dict(zip(("id", "key", "name", "nobrowse"), v.split(":"))) for k, v in items if k == "project"]
statuses = [dict(zip(("id", "name"), v.split(":", 1))) for k, v in items if k == "status"]
issues = [dict(zip(("key", "status", "assignee"), v.split(":"))) for k, v in items if k == "issue"]
lifetime = int(dict(items).get("expires", 3600))
codes = {}  # code -> redirect uri
refresh_tokens = set()
access_tokens = {}  # token -> expiry time


def browsable(project):
    return project is not None and "nobrowse" not in project


def project_of(key):
    return next((p for p in projects if p["key"].lower() == key.lower() or p["id"] == key), None)


def matches(issue, clause):
    match = re.fullmatch(r"(\w+)\s+in\s+\((.*)\)|(\w+)\s*=\s*(.*)", clause.strip(), re.I | re.S)
    if not match:
        raise ValueError(clause)
    field = (match.group(1) or match.group(3)).lower()
    if "projectsWhereUserHasPermission" in clause:
        return True  # issues are only found in the projects that the user may browse
    values = [v.strip().strip("'\"").replace("\\'", "'").lower() for v in (match.group(2) or match.group(4)).split(",")]
    status = next((s for s in statuses if s["id"] == issue["status"]), {"name": ""})
    value = {"project": [issue["key"].split("-")[0].lower(), project_of(issue["key"].split("-")[0])["id"]],
             "status": [issue["status"], status["name"].lower()], "issue": [issue["key"].lower()], "key": [issue["key"].lower()],
             "assignee": [issue.get("assignee", "").lower()]}.get(field)
    if value is None:
        raise ValueError(field)
    return any(v in values for v in value)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        if url.path == "/authorize":
            if query.get("client_id") != client_id or query.get("response_type") != "code" or not query.get("redirect_uri"):
                return self.answer(400, {"error": "invalid_request"})
            code = secrets.token_urlsafe(16)
            codes[code] = query["redirect_uri"]
            self.send_response(302)
            self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if access_tokens.get(token, 0) < time.time():
            return self.answer(401, {"code": 401, "message": "Unauthorized"})
        if url.path == "/oauth/token/accessible-resources":
            return self.answer(200, [{"id": CLOUD_ID, "name": "example", "url": "https://example.atlassian.net",
                                      "scopes": ["read:jira-work", "offline_access"]}])
        prefix = f"/ex/jira/{CLOUD_ID}/rest/api/3/"
        if not url.path.startswith(prefix):
            return self.answer(404, {"errorMessages": ["Not found"]})
        path = url.path[len(prefix):]
        if path == "project":
            return self.answer(200, [{"id": p["id"], "key": p["key"], "name": p["name"]} for p in projects])
        if path == "status":
            return self.answer(200, [{"id": s["id"], "name": s["name"]} for s in statuses])
        if path == "mypermissions":
            project = project_of(query.get("projectKey", ""))
            if project is None:
                return self.answer(404, {"errorMessages": ["No project could be found with key '%s'." % query.get("projectKey")]})
            return self.answer(200, {"permissions": {k: {"key": k, "havePermission": browsable(project)}
                                                     for k in query.get("permissions", "").split(",") if k}})
        if path == "search":
            jql = re.split(r"\s+order\s+by\s+", query.get("jql", ""), flags=re.I)[0]
            clauses = [c for c in re.split(r"\s+and\s+", jql, flags=re.I) if c.strip()]
            try:
                found = [i for i in issues if browsable(project_of(i["key"].split("-")[0])) and all(matches(i, c) for c in clauses)]
            except ValueError as e:
                return self.answer(400, {"errorMessages": ["Error in the JQL Query: %s" % e]})
            start, count = int(query.get("startAt", 0)), int(query.get("maxResults", 50))
            return self.answer(200, {"startAt": start, "maxResults": count, "total": len(found),
                                     "issues": [{"id": str(10000 + issues.index(i)), "key": i["key"]} for i in found[start:start + count]]})
        self.answer(404, {"errorMessages": ["Not found"]})

    def do_POST(self):
        body = json.loads(self.read_body() or b"{}")
        if urlsplit(self.path).path != "/oauth/token":
            return self.answer(404, None)
        if body.get("client_id") != client_id or body.get("client_secret") != client_secret:
            return self.answer(401, {"error": "access_denied", "error_description": "Unauthorized"})
        grant = body.get("grant_type")
        if grant == "authorization_code" and body.get("code") in codes and codes[body["code"]] == body.get("redirect_uri"):
            del codes[body["code"]]
        elif grant == "refresh_token" and body.get("refresh_token") in refresh_tokens:
            refresh_tokens.remove(body["refresh_token"])
        else:
            return self.answer(403, {"error": "invalid_grant", "error_description": "Unknown or invalid code or refresh token."})
        access_token, refresh_token = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
        access_tokens[access_token] = time.time() + lifetime
        refresh_tokens.add(refresh_token)
        self.answer(200, {"access_token": access_token, "token_type": "Bearer", "expires_in": lifetime,
                          "refresh_token": refresh_token, "scope": "read:jira-work read:jira-user offline_access"})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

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
