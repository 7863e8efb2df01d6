#!/usr/bin/env python3
"""Stand-in for the licence server that PelreTo.LicenseServerLayer LicenseServerService calls (the real one can't be had here).

It answers the client's three routes and, like the real server for a key it does not know, always
refuses: 422 with the ErrorResponse body ({"message": ..., "errors": [...]}). It knows no keys and
issues no licence, so the licence check stays in force.

Usage: python3 stubs/license_server.py PORT   (listens on 127.0.0.1:PORT; point LicenseServer:Url at it)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# route -> fields the client must send
ROUTES = {
    "/api/license/activate": ["license_key", "server_id"],
    "/api/license/verify": ["license_key", "server_id"],
    "/api/license/contact-support": ["license_key", "server_id", "problem_type"],
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        fields = ROUTES.get(self.path)
        if fields is None:
            return self.reply(404, "Not found: " + self.path)
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.reply(400, "The request body is not JSON")
        missing = [f for f in fields if not isinstance(body, dict) or not body.get(f)]
        if missing:
            return self.reply(422, "The given data was invalid", ["The %s field is required." % f for f in missing])
        self.reply(422, "Invalid license key", ["Unknown license key: %s" % body["license_key"]])

    def reply(self, status, message, errors=()):
        data = json.dumps({"message": message, "errors": list(errors)}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("licence-server stand-in listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
