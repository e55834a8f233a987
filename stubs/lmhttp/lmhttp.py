#!/usr/bin/env python3
"""Stands in, on loopback, for licence servers that plug-ins 021/022/023/035 read over HTTP and that can't be had here:
  HASP/Sentinel Admin Control Center  GET /_int_/tab_{dev,prod,feat,sessions}.html        (state "hasp")
  NVIDIA licence server web UI        GET /licserver/manageFeatureUsage_view.action?page=N,
                                      manageDevices_view.action?page=N, manageDevices_deviceDetails.action (state "nvidia")
  FlexNet Embedded local server       GET /fne/xml/{diagnostics,features,devices}            (state "fne")
  Altium licence service              /shell/Account/Login (token + cookie), /licensemanagerui/api/GetLicenses,
                                      GetLicenseLeases, ForceReleaseLicenseLease, LicensesUsageDashboard/GetLeasesLog,
                                      /usermanagement/Account/LogOut                         (state "altium")
Usage: lmhttp.py STATE.json [PORT]   (PORT 0 or none: a free one); prints "PORT <n>" once listening.
The state file is read on every request (tests may rewrite it); a lease release deletes the lease from it.
State: {"hasp": {"hostname": null (= the host asked for), "haspid": "1", "vendor": "37515",
          "products": [{"ndx": "1", "prid": "10", "name": "Suite", "max_detach_days": 14}],
          "features": [{"fid": "1", "ndx": "1", "prid": "10", "name": "CAD", "total": 10 (-1 unlimited),
                        "count": "station|login|process", "expires": "permanent|2030-01-05 14:30", "detached": 0}],
          "sessions": [{"sid": "1a", "fid": "1", "prid": "10", "user": "u", "machine": "ws", "pid": "7", "start": ISO}]},
 "nvidia": {"page_size": 2, "features": [{"name", "version", "total", "expires": "permanent|2030-12-31"}],
            "devices": [{"mac": "00-1A-..", "id": "ws1", "usage": [{"feature", "version", "count", "type"}]}]},
 "fne": {"version": "2023.2.0", "status": "OK", "features": [{"name", "version", "count", "expiry": "permanent|
         yyyy-MM-dd HH:mm:ss", "starts", "vendor_string", "id"}], "devices": [{"name", "hostid",
         "served": [{"name", "version", "count"}], "reserved": [{"name", "version", "count", "used"}]}]},
 "altium": {"user", "password", "licenses": [{"id", "product", "total", "start": ISO, "expires": "Never|ISO"}],
            "leases": [{"id", "license", "contact": "ws:user", "start": ISO}],
            "log": [{"product", "license", "user": "user ws", "action": "OUT|IN|Rejected", "time": ISO}]}}"""
import datetime, fcntl, html, json, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

STATE = sys.argv[1]
SESSIONS = set()          # Altium auth cookies handed out
TOKEN = uuid.uuid4().hex  # Altium anti-forgery token
EMPTY = "Nothing found to display."


def load():
    with open(STATE) as f:
        return json.load(f)


def hasp_page(key, rows):
    rows = rows + [{"fhaspid": "0", "ffea": "-1", "cnt": str(len(rows))}]
    return "/* Sentinel Admin Control Center */" + json.dumps({key: rows}, separators=(",", ":"))


def hasp(page, host):
    s = load()["hasp"]
    hid, ven = s["haspid"], s["vendor"]
    if page == "dev":
        return hasp_page("dev", [{"ndx": "1", "ven": ven, "haspid": hid, "hostnam": s.get("hostname") or host}])
    if page == "prod":
        return hasp_page("prod", [{"ndx": p["ndx"], "prid": p["prid"], "prname": p["name"], "ven": ven, "haspid": hid,
                                   "details": "Max.detach days: <b>%d</b>" % p.get("max_detach_days", 0)}
                                  for p in s["products"]])
    if page == "feat":
        rows = []
        for f in s["features"]:
            ss = [x for x in s["sessions"] if x["fid"] == f["fid"]]
            by = {"login": "user", "station": "machine"}.get(f["count"], "sid")
            lic = "Perpetual"
            if f["expires"] != "permanent":
                d = datetime.datetime.strptime(f["expires"], "%Y-%m-%d %H:%M")
                lic = "Expiration Date<nobr>&nbsp;%s %d, %s</nobr>" % (d.strftime("%a %b"), d.day, d.strftime("%Y %H:%M"))
            prod = next(p for p in s["products"] if p["prid"] == f["prid"])
            rows.append({"ndx": f["ndx"], "ven": ven, "haspid": hid, "fid": f["fid"], "fn": f["name"],
                         "prid": f["prid"], "prname": prod["name"], "cnt": f["count"], "unusable": "0", "lic": lic,
                         "logc": str(len({x[by] for x in ss})), "logl": str(f["total"]), "detc": str(f.get("detached", 0))})
        return hasp_page("feat", rows)
    rows = []
    for x in s["sessions"]:
        d = datetime.datetime.fromisoformat(x["start"])
        rows.append({"sid": x["sid"], "haspid": hid, "prid": x["prid"], "fid": x["fid"], "usr": x["user"],
                     "mch": x["machine"], "pid": x["pid"],
                     "lt": "%s %d, %s" % (d.strftime("%a %b"), d.day, d.strftime("%H:%M:%S %Y"))})
    return hasp_page("ses", rows)


def rows_html(rows):
    if not rows:
        rows = [["<td colspan=\"5\">%s</td>" % EMPTY]]
    return "<table>\n" + "".join("<tr class=\"TRTableBorderBottom\">\n%s\n</tr>\n" % "\n".join(r) for r in rows) + "</table>"


def nvidia(action, q):
    s = load()["nvidia"]
    size, page = s.get("page_size", 2), int(q.get("page", ["1"])[0])
    chunk = lambda items: items[(page - 1) * size:page * size]
    td = lambda *v: ["<td>%s</td>" % html.escape(str(x)) for x in v]
    if action == "manageFeatureUsage_view.action":
        rows = [td(f["name"], f["version"], f["total"], f["total"] - sum(u["count"] for d in s["devices"]
                   for u in d["usage"] if (u["feature"], u["version"]) == (f["name"], f["version"])), f["expires"])
                for f in chunk(s["features"])]
        return ("<html><body>\n<h3>Features served to or reserved for clients. Click a feature name for usage details."
                "</h3>\n" + rows_html(rows) + "\n</body></html>")
    if action == "manageDevices_view.action":
        rows = [["<td><a href=\"#\" onclick=\"window.location='manageDevices_deviceDetails.action? device.hostId=%s "
                 "page=%d device.id=%s device.hostmachineTypes=1 device.hostidTypes=ETHERNET'\">%s</a></td>"
                 % (d["mac"], page, d["id"], d["id"])] for d in chunk(s["devices"])]
        return "<html><body>\n<h3>Devices</h3>\n" + rows_html(rows) + "\n</body></html>"
    d = next(d for d in s["devices"] if d["mac"] == q["device.hostId"][0])
    return ("<html><body>\n<form id=\"ViewDeviceDetailsPageForm\" action=\"manageDevices_deviceDetails.action\">\n"
            "<input id=\"ViewDeviceDetailsPageForm_device_hostId\" value=\"%s\"/>\n"
            "<input id=\"ViewDeviceDetailsPageForm_device_id\" value=\"%s\"/>\n</form>\n%s\n</body></html>"
            % (d["mac"], d["id"], rows_html([td(u["feature"], u["version"], u["count"], u["type"]) for u in d["usage"]])))


def fne(part):
    s = load()["fne"]
    a = lambda **kw: " ".join('%s="%s"' % (k.replace("_", "-"), html.escape(str(v))) for k, v in kw.items())
    feats = lambda tag, fs: "<%s>%s</%s>" % (tag, "".join("<feature %s/>" % a(**f) for f in fs), tag)
    if part == "diagnostics":
        return ('<?xml version="1.0" encoding="UTF-8"?>\n<diagnostics>\n<server_version version="%s"/>\n'
                '<server_status status="%s"/>\n</diagnostics>' % (s["version"], s["status"]))
    if part == "features":
        return '<?xml version="1.0" encoding="UTF-8"?>\n<features>%s</features>' % "".join(
            "<feature %s/>" % a(**f) for f in s["features"])
    return '<?xml version="1.0" encoding="UTF-8"?>\n<devices>%s</devices>' % "".join(
        "<device %s>%s%s</device>" % (a(name=d["name"], hostid=d["hostid"], request_hostid=d["hostid"]),
                                      feats("served", d.get("served", [])), feats("reserved", d.get("reserved", [])))
        for d in s["devices"])


def oadate(iso):
    return (datetime.datetime.fromisoformat(iso) - datetime.datetime(1899, 12, 30)).total_seconds() / 86400


def altium(h, path, q, body):
    if path == "/shell/Account/Login":
        if h.command == "GET":
            return 200, '<form><input name="__RequestVerificationToken" type="hidden" value="%s" /></form>' % TOKEN, \
                   "__RequestVerificationToken_L2=%s; path=/" % TOKEN
        s, f = load()["altium"], parse_qs(body)
        if [s["user"], s["password"], TOKEN] == [f.get(k, [""])[0] for k in ("UserName", "Password", "__RequestVerificationToken")]:
            sid = uuid.uuid4().hex
            SESSIONS.add(sid)
            return 200, '{"success":true}', ".AspNet.Cookies=%s; path=/" % sid
        return 200, '<div class="validation-summary-errors">Invalid user name or password.</div>', None
    if h.headers.get("Cookie", "").split(".AspNet.Cookies=")[-1].split(";")[0] not in SESSIONS:
        return 401, "Unauthorized", None
    s = load()["altium"]
    if path.endswith("/GetLicenses"):
        lic = [{"Id": l["id"], "ProductName": l["product"], "ActivationCode": "AC-" + l["id"],
                "UserCount": "%d/%d" % (len([x for x in s["leases"] if x["license"] == l["id"]]), l["total"]),
                "StartDate": l["start"], "ExpirityDate": l["expires"], "ExpirityDateValue": 0,
                "SubscriptionStatus": "Active", "Activated": True, "ImportEnabled": False, "HaveActiveLeases": True,
                "CanBeReleased": 1, "PermissionSetId": None, "Leases": []} for l in s["licenses"]]
        return 200, json.dumps({"Message": None, "Licenses": lic}), None
    if path.endswith("/GetLicenseLeases"):
        return 200, json.dumps([{"Id": x["id"], "ParentLicenseId": x["license"], "ContactId": x["contact"],
                                 "ContactName": x["contact"], "StartDate": x["start"], "StartDateValue": oadate(x["start"]),
                                 "UsedHours": 0, "ExpirityDate": "Never", "ExpirityDateValue": 0}
                                for x in s["leases"] if x["license"] == q["licenseId"][0]]), None
    if path.endswith("/GetLeasesLog"):
        log = [{"ProductName": e["product"], "LicenseName": e["license"], "UserName": e["user"], "GroupName": "",
                "ActionName": e["action"], "ActionTime": e["time"]} for e in s.get("log", [])]
        return 200, json.dumps({"success": True, "model": {"LeasesLog": log, "LeaseEventsCount": len(log)}}), None
    if path.endswith("/ForceReleaseLicenseLease"):
        lease = parse_qs(body)["licenseLeaseId"][0]
        with open(STATE, "r+") as f:
            fcntl.flock(f, fcntl.LOCK_EX)
            state = json.load(f)
            state["altium"]["leases"] = [x for x in state["altium"]["leases"] if x["id"] != lease]
            f.seek(0); f.truncate(); json.dump(state, f, indent=1)
        return 200, '{"success":true}', None
    if path.endswith("/LogOut"):
        return 200, "", None
    return 404, "Not found", None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        cookie, code = None, 200
        try:
            if url.path.startswith("/_int_/tab_"):
                text = hasp(url.path[len("/_int_/tab_"):].split(".")[0], self.headers["Host"].split(":")[0])
            elif url.path.startswith("/licserver/"):
                text = nvidia(url.path.rsplit("/", 1)[1], q)
            elif url.path.startswith("/fne/xml/"):
                text = fne(url.path.rsplit("/", 1)[1])
            else:
                code, text, cookie = altium(self, url.path, q, body)
        except Exception as e:
            code, text = 500, "stand-in error: %r" % e
        data = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = handle_any

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("PORT %d" % server.server_address[1], flush=True)
server.serve_forever()
