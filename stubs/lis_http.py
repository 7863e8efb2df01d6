#!/usr/bin/env python3
"""Stand-in for a LIS reached over HTTP by the PelreTo.LisHttpDriver driver LISHttpDriverService (no real LIS here).

Orders (sample number, patient, ordered test IDs) and the test catalogue come from a JSON data file
(example: stubs/lis_http_data.json). Every request needs "Authorization: Bearer <token>" with the
file's "token"; errors answer {"message": ...}. Results and processed tests are written back to the
data file, so a later request sees them.

  GET  /orders?sampleNumber=S&allTests=true|false  the order; allTests=false leaves out processed tests
  POST /results          [{"SampleNumber","TestCode","SubTestCode","Result"}, ...]  stored on the orders
  POST /orders/completed {"SampleNumber","Tests":[...]}  marks those tests (all when empty) processed
  GET  /tests            the test catalogue
  POST /tests            {"column": "text", ...}  the tests whose columns contain the texts

Usage: python3 stubs/lis_http.py PORT DATAFILE   (listens on 127.0.0.1:PORT)
HttpConnectionSettings: TransactionInfoAPI http://127.0.0.1:PORT/orders, ResultAPI .../results,
OrderCompletedAPI .../orders/completed, LabTestsAPI .../tests, BearerToken = the file's token.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

DATA_FILE = sys.argv[2] if len(sys.argv) > 2 else "lis_http_data.json"


def load():
    with open(DATA_FILE, encoding="utf-8") as f:
        return json.load(f)


def save(data):
    with open(DATA_FILE, "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2)


class LisError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def find_order(data, sample):
    for order in data["orders"]:
        if order["sample_no"] == sample:
            return order
    raise LisError(404, f"Sample {sample} not found")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")

    def handle_request(self, method):
        try:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            data = load()
            if self.headers.get("Authorization") != "Bearer " + data["token"]:
                raise LisError(401, "Invalid bearer token")
            url = urlsplit(self.path)
            route = (method, url.path.rstrip("/"))
            if route == ("GET", "/orders"):
                query = parse_qs(url.query)
                order = dict(find_order(data, query.get("sampleNumber", [""])[0]))
                if query.get("allTests", ["false"])[0] != "true":
                    order["tests"] = [t for t in order["tests"] if t not in order.get("processed_tests", [])]
                return self.reply(200, order)
            body = json.loads(raw or b"null")
            if route == ("POST", "/results"):
                orders = [(find_order(data, r["SampleNumber"]), r) for r in body]
                for order, result in orders:
                    order.setdefault("results", []).append(result)
                save(data)
                return self.reply(200, {"message": f"{len(orders)} results stored"})
            if route == ("POST", "/orders/completed"):
                order = find_order(data, body["SampleNumber"])
                done = set(order.get("processed_tests", [])) | set(body.get("Tests") or order["tests"])
                order["processed_tests"] = sorted(done)
                order["processed"] = done >= set(order["tests"])
                save(data)
                return self.reply(200, {"message": "Order marked processed"})
            if route == ("GET", "/tests"):
                return self.reply(200, data["tests"])
            if route == ("POST", "/tests"):
                wanted = {k: str(v).lower() for k, v in body.items() if v}
                return self.reply(200, [t for t in data["tests"]
                                        if all(v in str(t.get(k, "")).lower() for k, v in wanted.items())])
            raise LisError(404, f"No route {method} {url.path}")
        except LisError as e:
            self.reply(e.status, {"message": str(e)})
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            self.reply(400, {"message": f"Bad request: {e!r}"})

    def reply(self, status, body):
        raw = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
