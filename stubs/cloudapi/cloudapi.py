#!/usr/bin/env python3
# Stand-in for the three vendor web APIs the cloud licence-manager plug-ins read (they can't be had here):
#   autodesk - Autodesk Account: login form on accounts host + manage host /service/... (plug-in 008)
#   esri     - ArcGIS Online/Portal sharing REST API /sharing/rest/... (plug-in 009)
#   adobe    - Adobe IMS /ims/token/v1 + Admin Console JIL API /jil-api/v2/organizations/... (plug-in 010)
# Answers the requests the plug-ins make, computed from a small JSON state file: "users" (who may log in:
# user/password; for autodesk also the portal users), licences/subscriptions, assignments, sessions;
# each login's token is kept there too ("logins"), a wrong password gets the vendor's refusal. State shapes: see tests/PluginsCloud.Tests/*.json.
# Usage: python3 cloudapi.py autodesk|esri|adobe STATEFILE [port]   (0 = free port; prints "PORT n")
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs, unquote

VENDOR, STATE = sys.argv[1], sys.argv[2]


def load():
    with open(STATE) as f:
        return json.load(f)


def save(state):
    with open(STATE, "w") as f:
        json.dump(state, f, indent=1)


def login(state, user, password):
    """The matching user gets a new login token, stored in the state; else None."""
    u = next((u for u in state["users"] if u.get("password") and u["user"] == user and u["password"] == password), None)
    if u is None:
        return None
    token = uuid.uuid4().hex
    state.setdefault("logins", {})[token] = user
    save(state)
    return token


def page(items, offset, size):
    return items[offset:offset + size]


def autodesk(h, state, path, q, form):
    if path == "/Authentication/LogOn":
        if h.command == "POST":
            token = login(state, form.get("UserName"), form.get("Password"))
            if token and form.get("__RequestVerificationToken") == "rvt":
                return h.reply(302, "", {"Location": "http://%s/callback?ticket=%s" % (h.headers["Host"], token)})
            error = '<div class="error">Incorrect username or password.</div>'
        else:
            error = ""
        return h.reply(200, '<html><body>%s<form method="post" action="/Authentication/LogOn">'
                            '<input type="hidden" name="__RequestVerificationToken" value="rvt"/>'
                            '<input name="UserName"/><input name="Password" type="password"/></form></body></html>' % error)
    if path == "/callback":
        return h.reply(200, "<html>signed in</html>", {"Set-Cookie": "adsk_session=%s; Path=/" % q["ticket"]})
    cookie = dict(c.strip().split("=", 1) for c in h.headers.get("Cookie", "").split(";") if "=" in c)
    if cookie.get("adsk_session") not in state.get("logins", {}):
        return h.reply(401, {"error": "Unauthorized"})
    pools, users = state["pools"], state["users"]
    if path == "/service/aum/tenant/entitlement-pools":
        return h.reply(200, {"entitlementPools": [{
            "poolId": p["poolId"], "poolCode": p["poolCode"], "category": "subscription",
            "seats": {"purchased": p["seats"], "assigned": sum(p["poolId"] in u.get("pools", []) for u in users)},
            "subscriptionModel": {"category": p["category"]},
            "subscriptions": [{"id": s, "source": "store", "seats": p["seats"]} for s in p["subscriptions"]]} for p in pools]})
    if path == "/service/aum/tenant/users":
        offset, limit = int(q.get("offset", 0)), int(q.get("limit", 50))
        return h.reply(200, {"metadata": {"offset": offset, "limit": limit, "totalCount": len(users)},
                             "users": [{"id": u["user"], "firstName": u["firstName"], "lastName": u["lastName"], "email": u["user"],
                                        "assignedEntitlementPoolIds": u.get("pools", [])} for u in page(users, offset, limit)]})
    if path == "/service/subscription/v1/subscriptions":
        return h.reply(200, {"subscriptions": state["subscriptions"]})
    if path == "/service/gce/legacy":
        return h.reply(200, {"status": "OK", "listOfContract": {"value": {"contract": [{
            "contractNumber": {"value": c["contractNumber"]}, "endUserContactRef": {"guid": {"value": c["contactGuid"]}},
            "listOfContractItem": {"contractItem": [{"name": a["name"], "listOfAsset": {"asset": [{
                "assetNumber": a["assetNumber"], "seats": a["seats"], "status": "Active", "parentEntitlementNumber": a.get("parent"),
                "subscriptionStartDate": a["start"], "subscriptionEndDate": a["end"], "subscriptionActualEndDate": a["end"],
                "assetProduct": {"sku": a["sku"], "deployment": {"value": a["deployment"]}, "release": {"value": a["release"]},
                                 "productLine": {"code": a["code"], "value": a["name"]}}}]}} for a in c["assets"]]}}
            for c in state.get("legacyContracts", [])]}}})
    if path.startswith("/service/userManagement/userlist.json/"):
        guid = path.rsplit("/", 1)[1]
        numbers = [c["contractNumber"] for c in state.get("legacyContracts", []) if c["contactGuid"] == guid]
        return h.reply(200, {"status": "OK", "userlist": [{
            "firstName": u["firstName"], "lastName": u["lastName"], "email": u.get("email"),
            "contracts": [{"contractNumber": n, "products": [{"productLineCode": code} for code in codes]}
                          for n, codes in u["contracts"].items() if n in numbers]} for u in state.get("legacyUsers", [])]})
    h.reply(404, {"error": "Not found"})


def esri(h, state, path, q, form):
    rest = "/sharing/rest/"
    path = path[len(rest):] if path.startswith(rest) else path
    if path == "generateToken":
        token = login(state, form.get("username"), form.get("password"))
        if token is None:
            return h.reply(200, {"error": {"code": 400, "message": "Unable to generate token.",
                                           "details": ["Invalid username or password."]}})
        return h.reply(200, {"token": token, "expires": 4102444800000, "ssl": False})
    if form.get("token") not in state.get("logins", {}):
        return h.reply(200, {"error": {"code": 498, "message": "Invalid token.", "details": []}})
    if path == "portals/self/purchases":
        return h.reply(200, {"purchases": [{"listing": {"itemId": l["itemId"], "title": l["title"]}, "provision": {
            "itemId": l["itemId"], "startDate": l["startDate"], "endDate": l["endDate"], "purchased": True,
            "orgEntitlements": {"maxUsers": 0, "entitlements": {e: {"num": n} for e, n in l["entitlements"].items()}}}}
            for l in state["listings"]]})
    parts = path.split("/")  # content/listings/{itemId}/...
    item = parts[2] if len(parts) > 3 else None
    if parts[-1] == "userEntitlements":
        users = sorted(state["assignments"].get(item, {}).items())
        start, num = int(form.get("start", 1)), int(form.get("num", 10))
        rows = page(users, start - 1, num)
        return h.reply(200, {"userEntitlements": [{"username": u, "entitlements": e} for u, e in rows],
                             "total": len(users), "start": start, "num": num,
                             "nextStart": start + num if start - 1 + num < len(users) else -1})
    if parts[-1] == "sessions":
        user = unquote(parts[4])
        return h.reply(200, {"sessions": [{k: s[k] for k in ("created", "username", "sessionName", "sessionId")}
                                          for s in state["sessions"] if s["itemId"] == item and s["username"] == user]})
    if parts[-1] == "terminateUserSession":
        kept = [s for s in state["sessions"] if not (s["itemId"] == item and s["sessionId"] == form.get("sessionId"))]
        ok = len(kept) < len(state["sessions"])
        state["sessions"] = kept
        save(state)
        return h.reply(200, {"success": ok})
    h.reply(200, {"error": {"code": 400, "message": "Invalid URL", "details": []}})


def adobe(h, state, path, q, form):
    if path == "/ims/token/v1":
        token = login(state, form.get("username"), form.get("password"))
        if token is None:
            return h.reply(400, {"error": "invalid_credentials", "error_description": "Invalid username or password"})
        return h.reply(200, {"access_token": token, "token_type": "bearer", "expires_in": "86399998",
                             "userId": form["username"], "email": form["username"], "account_type": "type1",
                             "roles": [{"organization": state["org"], "named_role": "org_admin"}]})
    auth = h.headers.get("Authorization", "")
    if auth[len("Bearer "):] not in state.get("logins", {}) or not h.headers.get("X-Api-Key"):
        return h.reply(401, {"error_code": "401013", "message": "Oauth token is not valid"})
    prefix = "/jil-api/v2/organizations/%s/" % state["org"]
    what = path[len(prefix):] if path.startswith(prefix) else ""
    members = state["members"]
    products = [dict(p, assignedQuantity=sum(p["id"] in u["products"] for u in members),
                     licenseQuantities=[{"quantity": str(p["quantity"]), "status": "ACTIVE"}]) for p in state["products"]]
    lists = {"contracts": state["contracts"], "products": products,
             "users": [{"id": u["id"], "firstName": u["firstName"], "lastName": u["lastName"], "email": u["email"],
                        "type": "TYPE2", "products": [{"id": p} for p in u["products"]]} for u in members]}
    if what.startswith("products/") and what.endswith("/users"):
        pid = what.split("/")[1]
        lists[what] = [{"id": u["id"], "firstName": u["firstName"], "lastName": u["lastName"], "email": u["email"],
                        "licenseGroups": [{"id": next(p["licenseGroupId"] for p in state["products"] if p["id"] == pid)}]}
                       for u in members if pid in u["products"]]
    if h.command == "PATCH" and what == "users":
        body = form  # {"op": "add"|"remove", "path": "/{user}/products/{product}/licenseGroups/{group}"}
        _, uid, _, pid = body["path"].split("/")[:4]
        u = next(u for u in members if u["id"] == uid)
        u["products"] = [p for p in u["products"] if p != pid] + ([pid] if body["op"] == "add" else [])
        save(state)
        return h.reply(200, {"completed": True})
    if what in lists:
        n, size = int(q.get("page", 0)), int(q.get("page_size", 20))
        return h.reply(200, page(lists[what], n * size, size))
    h.reply(404, {"error_code": "404", "message": "Not found"})


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, headers=None):
        data = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/html" if isinstance(body, str) else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0) or 0)).decode()
        form = json.loads(raw) if raw.startswith("{") else {k: v[0] for k, v in parse_qs(raw, keep_blank_values=True).items()}
        {"autodesk": autodesk, "esri": esri, "adobe": adobe}[VENDOR](self, load(), url.path, q, form)

    do_GET = do_POST = do_PATCH = handle_any

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 0), Handler)
print("PORT %d" % server.server_port, flush=True)
server.serve_forever()
