#!/usr/bin/env python3
# Stand-in for the online licence generator web API ("licgen", {ServerUrl}/licgenweb/api/provisions/...)
# that 034 OnlineLicenseGeneratorConsumer calls for the installer (029) and the server (037).
# It stands for a licence server, so it ALWAYS refuses: registration, activation codes, e-mail
# validation, downloads, upgrades and downgrades get a 4xx with the JSON error shape the clients
# parse. Only the online check, the analytics ping, the version check and the marketing flag
# answer 2xx. It never hands out a licence file.
# Usage: python3 licgen.py [port]   (port 0 = any free port; the first stdout line names the URL)
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = "/licgenweb/api/provisions/"
REFUSED = {"errors": {"generic": "Refused by the licence generator stand-in"}}
ANSWERS = {  # endpoint -> (status, body)
    "installer-online-request": (200, {}),
    "installer-check-latest-version": (200, {"updateExists": False}),
    "installer-check-marketing-email-flag": (200, {"marketingEmail": False}),
    "installer-request": (403, REFUSED),
    "installer-validation-request": (400, {"errors": {"generic": "WRONG_CODE"}}),
    "installer-email-validation-request": (404, {"errors": {"generic": "EMAIL_NOT_VALIDATED"}}),
    "download-license": (404, REFUSED),
    "installer-upgrade-request": (403, {"errors": {"error": "Free license already redeemed"}}),
    "installer-downgrade-request": (403, {"errors": {"error": "Free license already redeemed"}}),
}


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        path = self.path.split("?")[0]
        name = path[len(ROOT):] if path.startswith(ROOT) else ""
        status, body = ANSWERS.get(name, (404, {"errors": {"generic": "NOT_FOUND"}}))
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer()

    def do_POST(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                self.rfile.read(size + 2)
                if size == 0:
                    break
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.answer()

    def log_message(self, fmt, *args):
        sys.stderr.write("licgen stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18080), Handler)
    print("licgen stand-in listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
