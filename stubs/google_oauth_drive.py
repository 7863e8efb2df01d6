#!/usr/bin/env python3
"""Stand-in for Google OAuth (device flow) and Google Drive v3, for runs and tests on this machine.

Serves the calls that PelreTo.BackupLayer GoogleDeviceFlow and GoogleDriveDestination make, on 127.0.0.1:
  POST /device/code, POST /token (device_code and refresh_token grants),
  POST /device (user_code, decision=allow|deny: the approval a person gives on the sign-in page),
  GET /drive/v3/about, GET/POST /drive/v3/files, GET (alt=media)/DELETE /drive/v3/files/<id>,
  POST /upload/drive/v3/files?uploadType=resumable then PUT to the session URL it returns.
Files are kept in memory. Point the program at it with GoogleOAuthDefaults.OAuthBaseUrl and
ApiBaseUrl (configuration BackupDestinations:Google:OAuthBaseUrl / ApiBaseUrl).

Usage: google_oauth_drive.py PORT CLIENT_ID CLIENT_SECRET [EMAIL]   (PORT 0 = any free port;
the port in use is printed as the first line.)
"""
import json, re, secrets, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, CLIENT_ID, CLIENT_SECRET = int(sys.argv[1]), sys.argv[2], sys.argv[3]
EMAIL = sys.argv[4] if len(sys.argv) > 4 else "backup@example.test"
FOLDER = "application/vnd.google-apps.folder"
lock = threading.Lock()
devices = {}   # device_code -> {user_code, expires, state, last_poll}
refresh_tokens, access_tokens = set(), {}  # access token -> expiry
files = {}     # id -> {id, name, mimeType, parents, data, modifiedTime}
uploads = {}   # upload_id -> metadata


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body=b"", ctype="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = url.path
        with lock:
            if method == "POST" and path == "/device/code":
                return self.device_code(self.form())
            if method == "POST" and path == "/device":
                return self.approve(self.form())
            if method == "POST" and path == "/token":
                return self.token(self.form())
            # The session URL is the upload's credential: its PUT carries no token.
            if method == "PUT" and path == "/upload/drive/v3/files" and query.get("upload_id") in uploads:
                meta = uploads.pop(query["upload_id"])
                return self.reply(200, public(self.create(meta, self.body())))
            if not self.authorized():
                return self.reply(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
            if method == "GET" and path == "/drive/v3/about":
                usage = sum(len(f["data"]) for f in files.values())
                return self.reply(200, {"user": {"emailAddress": EMAIL},
                                        "storageQuota": {"limit": str(15 * 10**9), "usage": str(usage)}})
            if path == "/drive/v3/files":
                return self.list(query) if method == "GET" else self.reply(200, public(self.create(json.loads(self.body()))))
            if method == "POST" and path == "/upload/drive/v3/files" and query.get("uploadType") == "resumable":
                upload_id = secrets.token_hex(8)
                uploads[upload_id] = json.loads(self.body())
                location = f"http://{self.headers['Host']}/upload/drive/v3/files?uploadType=resumable&upload_id={upload_id}"
                return self.reply(200, headers=[("Location", location)])
            m = re.fullmatch(r"/drive/v3/files/([^/]+)", path)
            if m and m.group(1) in files:
                if method == "DELETE":
                    del files[m.group(1)]
                    return self.reply(204)
                if method == "GET" and query.get("alt") == "media":
                    return self.reply(200, files[m.group(1)]["data"], "application/octet-stream")
                if method == "GET":
                    return self.reply(200, public(files[m.group(1)]))
            return self.reply(404, {"error": {"code": 404, "message": "File not found."}})

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body().decode()).items()}

    def authorized(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        return access_tokens.get(token, 0) > time.time()

    def device_code(self, form):
        if form.get("client_id") != CLIENT_ID:
            return self.reply(401, {"error": "invalid_client", "error_description": "The OAuth client was not found."})
        code, user_code = secrets.token_urlsafe(24), "-".join(secrets.token_hex(2).upper() for _ in range(2))
        devices[code] = {"user_code": user_code, "expires": time.time() + 1800, "state": "pending", "last_poll": 0}
        return self.reply(200, {"device_code": code, "user_code": user_code, "expires_in": 1800, "interval": 1,
                                "verification_url": f"http://{self.headers['Host']}/device"})

    def approve(self, form):
        for d in devices.values():
            if d["user_code"] == form.get("user_code") and d["state"] == "pending":
                d["state"] = "approved" if form.get("decision", "allow") == "allow" else "denied"
                return self.reply(200, {"state": d["state"]})
        return self.reply(404, {"error": "invalid_request", "error_description": "Unknown or used code."})

    def token(self, form):
        if form.get("client_id") != CLIENT_ID or form.get("client_secret") != CLIENT_SECRET:
            return self.reply(401, {"error": "invalid_client", "error_description": "Unauthorized client or wrong secret."})
        grant = form.get("grant_type")
        if grant == "refresh_token":
            if form.get("refresh_token") not in refresh_tokens:
                return self.reply(400, {"error": "invalid_grant", "error_description": "Token has been expired or revoked."})
            return self.reply(200, self.issue(None))
        if grant != "urn:ietf:params:oauth:grant-type:device_code":
            return self.reply(400, {"error": "unsupported_grant_type"})
        d = devices.get(form.get("device_code"))
        if d is None:
            return self.reply(400, {"error": "invalid_grant", "error_description": "Malformed auth code."})
        now, last = time.time(), d["last_poll"]
        d["last_poll"] = now
        if now > d["expires"]:
            return self.reply(400, {"error": "expired_token"})
        if d["state"] == "denied":
            return self.reply(403, {"error": "access_denied"})
        if d["state"] == "pending":
            return self.reply(400, {"error": "slow_down"} if now - last < 0.5 else {"error": "authorization_pending"})
        del devices[form["device_code"]]
        refresh = secrets.token_urlsafe(32)
        refresh_tokens.add(refresh)
        return self.reply(200, self.issue(refresh))

    def issue(self, refresh):
        access = secrets.token_urlsafe(32)
        access_tokens[access] = time.time() + 3600
        tokens = {"access_token": access, "expires_in": 3600, "token_type": "Bearer", "scope": "drive.file"}
        if refresh:
            tokens["refresh_token"] = refresh
        return tokens

    def create(self, meta, data=b""):
        file_id = secrets.token_hex(12)
        files[file_id] = {"id": file_id, "name": meta.get("name", "Untitled"), "parents": meta.get("parents") or ["root"],
                          "mimeType": meta.get("mimeType", "application/octet-stream"), "data": data,
                          "modifiedTime": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")}
        return files[file_id]

    def list(self, query):
        # The query forms the destination sends: name = '...', mimeType = '...', '<id>' in parents.
        q = query.get("q", "")
        name = re.search(r"name = '((?:\\.|[^'\\])*)'", q)
        name = re.sub(r"\\(.)", r"\1", name.group(1)) if name else None
        mime = re.search(r"mimeType = '([^']*)'", q)
        parent = re.search(r"'([^']*)' in parents", q)
        found = [f for f in files.values()
                 if (name is None or f["name"] == name) and (mime is None or f["mimeType"] == mime.group(1))
                 and (parent is None or parent.group(1) in f["parents"])]
        start, size = int(query.get("pageToken", 0)), int(query.get("pageSize", 100))
        page = {"files": [public(f) for f in found[start:start + size]]}
        if start + size < len(found):
            page["nextPageToken"] = str(start + size)
        return self.reply(200, page)

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")
    def do_DELETE(self): self.route("DELETE")


def public(f):
    out = {k: v for k, v in f.items() if k != "data"}
    if f["mimeType"] != FOLDER:
        out["size"] = str(len(f["data"]))
    return out


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
