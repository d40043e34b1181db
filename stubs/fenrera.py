#!/usr/bin/env python3
"""Stand-in for fenrera.org, the vendor's web API, for runs and tests on this machine.

    python3 stubs/fenrera.py PORT REPORTS_DIR

Serves http://127.0.0.1:PORT until killed (point the program at it with WELVOVEX_API_BASE).
- POST /api/license/activate|validate|deactivate: always refuses. Bad JSON or no key: 400
  BAD_REQUEST; another product: 403 PRODUCT_MISMATCH; otherwise 404 NOT_FOUND. It never issues
  a token.
- POST /api/crash/syverix-ram-guard: a body {"report": {...}} is stored as one JSON file in
  REPORTS_DIR and answered 200 {"ok":true}; anything else 400.
- Anything else: 404.
"""
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PRODUCT = "syverix-ram-guard"
LICENSE_PATHS = ("/api/license/activate", "/api/license/validate", "/api/license/deactivate")
CRASH_PATH = "/api/crash/" + PRODUCT


class Handler(BaseHTTPRequestHandler):
    reports_dir = "."

    def answer(self, status, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        """The request body parsed as JSON, or None when it is not JSON."""
        try:
            length = int(self.headers.get("Content-Length") or 0)
            return json.loads(self.rfile.read(length).decode("utf-8")) if length > 0 else None
        except (ValueError, RecursionError):
            return None

    def do_POST(self):
        path = self.path.split("?", 1)[0]
        req = self.body()
        if path in LICENSE_PATHS:
            if not isinstance(req, dict) or not isinstance(req.get("key"), str) or not req["key"]:
                self.answer(400, {"ok": False, "code": "BAD_REQUEST", "message": "The request needs a JSON body with a key."})
            elif req.get("product") != PRODUCT:
                self.answer(403, {"ok": False, "code": "PRODUCT_MISMATCH", "message": "This key is for another product."})
            else:
                self.answer(404, {"ok": False, "code": "NOT_FOUND", "message": "This key is not registered."})
        elif path == CRASH_PATH:
            if not isinstance(req, dict) or not isinstance(req.get("report"), dict):
                self.answer(400, {"ok": False, "code": "BAD_REQUEST", "message": "Expected {\"report\": {...}}."})
                return
            os.makedirs(self.reports_dir, exist_ok=True)
            name = os.path.join(self.reports_dir, "report-%s.json" % uuid.uuid4().hex)
            # Written aside and renamed, so a reader never sees half a report.
            with open(name + ".tmp", "w", encoding="utf-8") as f:
                json.dump(req["report"], f)
            os.replace(name + ".tmp", name)
            self.answer(200, {"ok": True})
        else:
            self.not_found()

    def not_found(self):
        self.answer(404, {"ok": False, "code": "NOT_FOUND", "message": "No such endpoint."})

    do_GET = do_PUT = do_DELETE = not_found


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: fenrera.py PORT REPORTS_DIR")
    Handler.reports_dir = sys.argv[2]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
