#!/usr/bin/env python3
# Stand-in for the BravaTia SaaS manager, the web site a SaaS BravaTia server (037, setting saasManager =
# "<host>:<port>/SaasPages") talks to at start (CustomerMapper.NotifySaasManager, GetCustomersLicensesFromSaasManager,
# RequestProcessor.ProcessSubscriptionLicenseChanged):
#   POST <any prefix>/Notify/ServerReady?id=<machine|ip>&token=<md5(id)>
#        -> <SaasManager><customers><customer name="..."/>...</customers><saasport>N</saasport></SaasManager>
#   POST <any prefix>/Notify/GetLicenseDetails?id=&token=[&customer=<name>]
#        -> <Customers><Customer name="..." valid="true|false">licence text</Customer>...</Customers>
# It keeps its customers in a JSON state file:
#   {"saasport": N, "customers": {"acme": {"valid": true, "license": "..."}}, "servers": {"<id>": "<utc>"}}
# ("valid" is the manager's own subscription flag; the licence text is whatever the state file holds, and the
# server checks it like any licence file). A wrong token gets 403. Servers that reported ready are written back
# to the state file under "servers".
# Usage: python3 saasmanager.py <port> <state.json>   (port 0 = any free port; the first stdout line names it)
import hashlib, json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape, quoteattr

STATE = sys.argv[2] if len(sys.argv) > 2 else "saas-state.json"


def load():
    if not os.path.exists(STATE):
        return {"saasport": 0, "customers": {}, "servers": {}}
    with open(STATE) as f:
        return json.load(f)


def save(state):
    tmp = STATE + ".tmp"
    with open(tmp, "w") as f:
        json.dump(state, f, indent=1)
    os.replace(tmp, STATE)


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        server_id, token = query.get("id", ""), query.get("token", "")
        if not server_id or hashlib.md5(server_id.encode()).hexdigest() != token.lower():
            return self.reply(403, "<error>unknown server</error>")
        state = load()
        customers = state.get("customers", {})
        if url.path.endswith("/Notify/ServerReady"):
            state.setdefault("servers", {})[server_id] = time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())
            save(state)
            items = "".join("<customer name=%s/>" % quoteattr(name) for name in sorted(customers))
            return self.reply(200, "<SaasManager><customers>%s</customers><saasport>%d</saasport></SaasManager>"
                              % (items, int(state.get("saasport", 0))))
        if url.path.endswith("/Notify/GetLicenseDetails"):
            wanted = query.get("customer")
            items = "".join('<Customer name=%s valid="%s">%s</Customer>'
                            % (quoteattr(name), "true" if c.get("valid") else "false", escape(c.get("license", "")))
                            for name, c in sorted(customers.items()) if wanted in (None, name))
            return self.reply(200, "<Customers>%s</Customers>" % items)
        self.reply(404, "<error>not found</error>")

    def log_message(self, fmt, *args):
        sys.stderr.write("saas manager stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print("saas manager stand-in listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
