#!/usr/bin/env python3
"""Stands in for the vendor licence tools that plug-ins 016-044 run, which can't be had here: Intergraph splm,
X-Formity lmxendutil, LSTC lstc_qrun / lstc_qkill, WIBU cmu, OLicense olixtool, IBM LUM i4blt, SlickEdit selicutil,
Dassault DSLicSrv (-admin console, commands on stdin), Wolfram monitorlm, EPLAN ElmMonitor, BETA CAE beta_lm_stat, and
the Windows shell cmd.exe that 030/032 drive through stdin. The invoked name picks the tool (symlinks <tool>.exe).
Prints the tool's text computed from a JSON state file: $LMTOOLS_STATE, default state.json beside this script.
lstc_qkill removes the program from the state; an unknown or "down" server gets the tool's connection error.
State: one key per tool. A server is {"host", "port", "down": false, "features": [feature]}, a feature
  {"name", "version", "total", "issued": "2024-01-01", "expiry": "2030-12-31", "checkouts": [{"user", "host", "ip",
  "count", "handle", "start": minutes before now or "2024-05-13T09:30"}]}.
  "splm", "olicense": one server (these tools take no host). "lmx", "lsdyna", "slickedit", "dsls", "mathlm", "eplan",
  "beta": lists of servers ("lmx" features may have "denials": [{"user", "host", "time"}]; "beta" features a
  "package", "beta" servers "master": false). "lum": {"servers": [...], "clusters": {"NAME": [hosts]}}.
  "codemeter": {"version": "7.10", "down", "own_ip", "network_servers": [ips], "containers": [{"serial": "3-1234567",
  "firmcode": 10, "vendor": "Ptc", "features": [feature, "name" = product code]}]}."""
import datetime, fcntl, json, os, shlex, subprocess, sys
from xml.sax.saxutils import quoteattr as qa

STATE = os.environ.get("LMTOOLS_STATE") or os.path.join(os.path.dirname(os.path.realpath(__file__)), "state.json")
tool = os.path.basename(sys.argv[0])
tool = tool[:-4] if tool.lower().endswith(".exe") else tool
args = sys.argv[1:]
now = datetime.datetime.utcnow().replace(microsecond=0)
opt = lambda o: args[args.index(o) + 1] if o in args[:-1] else None
when = lambda t: now - datetime.timedelta(minutes=t) if isinstance(t, int) else datetime.datetime.fromisoformat(t)
day = lambda s: datetime.datetime.strptime(s, "%Y-%m-%d")
used = lambda f: sum(c.get("count", 1) for c in f["checkouts"])
out = lambda *a: print(*a, flush=True)

if tool == "cmd":
    out("Microsoft Windows [Version 10.0.19045.3570]\n(c) Microsoft Corporation. All rights reserved.\n")
    for line in sys.stdin:
        out("C:\\>" + line.rstrip("\r\n"))
        subprocess.run(shlex.split(line), stdin=subprocess.DEVNULL)
        out()
    out("C:\\>")
    sys.exit(0)

f = open(STATE, "r+")
fcntl.flock(f, fcntl.LOCK_EX)
state = json.load(f)


def find(servers, host, port=None):
    return next((s for s in servers if host and s["host"].lower() == host.lower() and not s.get("down")
                 and (port is None or str(s["port"]) == str(port))), None)


def checkouts(s):
    return [(ft, c) for ft in s["features"] for c in ft["checkouts"]]


if tool == "splm":
    s = state["splm"]
    out("SmartPlant License Manager Utility Version 12.0.0\n")
    if s.get("down"):
        out("Error: Unable to connect to the SmartPlant License Manager service.")
        sys.exit(1)
    exp, fs = day(s["expiry"]), s["features"]
    out("%-26s-> %s" % ("Install Date", day(s["issued"]).strftime("%d-%b-%Y").upper()))
    out("%-26s-> %s" % ("Expires After", exp.strftime("%d-%b-%Y").upper()))
    out("%-26s-> %s" % ("Service Life (Remaining)", "%d Days" % (exp - now).days if exp > now else "License Key Has Expired"))
    out("%-26s-> %d\nThere are %d tags on this key." % ("No. Of Concurrent Seats", sum(x["total"] for x in fs), len(fs)))
    for x in fs:
        out("   -> Tag: %s Seats: %d Daily Seats: 0" % (x["name"], x["total"]))
    out("Option Words              -> 0\n\nSeq  Date      Time   Type  Status  Tag          Seats  User        IP              Workstation")
    out("-" * 96)
    for n, (x, c) in enumerate(checkouts(s), 1):
        t = when(c["start"])
        out("%-4d %s %s  Conc  Active  %-12s %-6d %-11s %-15s %s" % (n, t.strftime("%d-%b-%y").upper(), t.strftime("%H:%M"),
                                                                     x["name"], c.get("count", 1), c["user"], c["ip"], c["host"]))
    out()

elif tool == "lmxendutil":
    host, port = opt("-host"), opt("-port")
    s = find(state.get("lmx", []), host, port)
    if "-licstat" in args:
        out("LM-X End-user Utility v4.9.3\nCopyright (C) 2002-2016 X-Formation. All rights reserved.\n")
        if not s:
            out("LM-X Error: (Internal: 31) Could not connect to license server %s@%s: Connection refused" % (port, host))
            sys.exit(1)
        out("LM-X License Server on %s@%s:\n\nServer version: v4.9.3 Uptime: 0 day(s) 3 hour(s) 5 min(s) 0 sec(s)" % (port, host))
        for x in s["features"]:
            out("Feature: %s Version: %s Vendor: %s\n  %d of %d license(s) used" % (x["name"], x["version"], x["vendor"], used(x), x["total"]))
        sys.exit(0)
    out('<?xml version="1.0" encoding="UTF-8"?>\n<LM-X STAT_VERSION="3.5">')
    if not s:
        out('  <LICENSE_PATH TYPE="NETWORK" HOST="%s@%s" STATUS="FAILURE" ERROR_MESSAGE="Could not connect to license server %s@%s: Connection refused"/>'
            % (port, host, port, host))
    else:
        out('  <LICENSE_PATH TYPE="NETWORK" HOST="%s@%s" SERVER_VERSION="v4.9.3" UPTIME="0 day(s) 3 hour(s) 5 min(s)" STATUS="SUCCESS">' % (port, host))
        for x in s["features"]:
            out('    <FEATURE NAME=%s VERSION=%s VENDOR=%s START="%s" END="%s" USED_LICENSES="%d" TOTAL_LICENSES="%d" SHARE="">'
                % (qa(x["name"]), qa(x["version"]), qa(x["vendor"]), x["issued"], x["expiry"], used(x), x["total"]))
            for c in x["checkouts"]:
                out('      <USER NAME=%s HOST=%s IP=%s USED_LICENSES="%d" CHECKOUT_TIME="%s"/>'
                    % (qa(c["user"]), qa(c["host"]), qa(c["ip"]), c.get("count", 1), when(c["start"]).strftime("%Y-%m-%d %H:%M")))
            out('      <DENIALS QUEUED="0">')
            for d in x.get("denials", []):
                out('        <USER NAME=%s HOST=%s DENIED_LICENSES="1" DENIAL_TIME="%s"/>'
                    % (qa(d["user"]), qa(d["host"]), when(d["time"]).strftime("%Y-%m-%d %H:%M")))
            out('      </DENIALS>\n    </FEATURE>')
        out('  </LICENSE_PATH>')
    out('</LM-X>')

elif tool in ("lstc_qrun", "lstc_qkill"):
    port, _, host = (opt("-s") or "@").partition("@")
    s = find(state.get("lsdyna", []), host, port)
    if not s:
        out("%s: Unable to connect to license server %s@%s" % (tool, port, host))
        sys.exit(1)
    if tool == "lstc_qkill":
        for x, c in checkouts(s):
            if "%s@%s" % (c["handle"], c["host"]) == args[-1]:
                x["checkouts"].remove(c)
                f.seek(0), f.truncate(), json.dump(state, f, indent=1)
                out("SUCCESS: program %s queued for termination" % args[-1])
                sys.exit(0)
        out("JOB NOT FOUND: %s" % args[-1])
    elif "-R" not in args:
        if not checkouts(s):
            out("No programs running")
        else:
            out("                     Running Programs\n\n    User             Host          Program              Started       # procs")
            out("-" * 77)
            for x, c in checkouts(s):
                t = when(c["start"])
                out("%-16s %-13s %-20s %s %s %s %s %5d" % (c["user"], "%s@%s" % (c["handle"], c["host"]), x["name"],
                                                        t.strftime("%a"), t.strftime("%b"), t.day, t.strftime("%H:%M"), c.get("count", 1)))
    else:
        out("                     LICENSE INFORMATION\n\nPROGRAM          EXPIRATION CPUS  USED   FREE    MAX | QUEUE")
        out("---------------- ----------      ----- ------ ------ | -----")
        for x in s["features"]:
            e = day(x["expiry"])
            out("%-16s %-10s %10d %6d %6d | %5d" % (x["name"], "%d/%d/%d" % (e.month, e.day, e.year), used(x), x["total"] - used(x), x["total"], 0))
            for c in x["checkouts"]:
                out("                 %-10s %s@%s %4d" % (c["user"], c["handle"], c["host"], c.get("count", 1)))

elif tool == "cmu":
    cm = state["codemeter"]
    new = tuple(map(int, cm["version"].split("."))) >= (6, 80)
    out("CodeMeter Universal Support Tool.\nVersion %s of 2020-Jul-27 (Build 4196) for Win64" % cm["version"])
    out("Copyright (C) 2007-2020 by WIBU-SYSTEMS AG. All rights reserved.\n")
    if cm.get("down"):
        out("Error 101: The CodeMeter Runtime Server is not reachable.")
        sys.exit(1)
    lics = [(k, x) for k in cm["containers"] for x in k["features"]]
    count = lambda x: "User=%6d NoUser=     0 Excl=     0 Station=     0 Used=%6d Free=%6d Total=%6d" % (used(x), used(x), x["total"] - used(x), x["total"])
    if args[0] == "/k":
        out("Own Computer:\n    IPv4: %s\nAvailable network server:" % cm["own_ip"])
        for ip in cm["network_servers"]:
            out("    IPv4: %s" % ip)
    elif args[0] == "/n" and new:
        out("Server: %s" % cm["own_ip"])
        for k, x in lics:
            out("  License: Serial: %s FC:PC %d:%s\n    Text: %s\n    %s" % (k["serial"], k["firmcode"], x["name"], x["version"], count(x)))
            for c in x["checkouts"]:
                out("    Handle: %d  AccessMode: 0x00000000   PID: 0   User: %s\n      Client address: %s\n      Create: %s\n      UserID: %s"
                    % (c["handle"], c["user"], c["ip"], when(c["start"]).strftime("%Y-%m-%d %H:%M:%S"), c["user"]))
        out()
    elif args[0] == "/n":
        out("All available licenses:")
        for n, (k, x) in enumerate(lics, 1):
            out("|No.: %d  Serial: %s  FC:PC %d:%s\n|  %s" % (n, k["serial"], k["firmcode"], x["name"], count(x)))
        out("\nAll allocated licenses:\n+--------------------------------------")
        for k, x in lics:
            for c in x["checkouts"]:
                out("|ID: %d  Serial: %s  FC:PC: %d:%s\n|  AccessMode: 0x00000000   PID: 0   User: %s\n|  Client address: %s\n|  Create: %s"
                    % (c["handle"], k["serial"], k["firmcode"], x["name"], c["user"], c["ip"], when(c["start"]).strftime("%Y-%m-%d %H:%M:%S")))
                out("+--------------------------------------")
        out()
    elif args[0] == "/x":
        out("List all locally connected CmContainers")
        for k in cm["containers"]:
            out("- CmContainer with Serial Number %s (Version 2.04)\n   * FC=%d\n     Name: %s" % (k["serial"], k["firmcode"], k["vendor"]))
            for x in k["features"]:
                out("   * PC=%s (ref 0) (id 0)\n     License Quantity: %5d, Network Mode: Available\n     Expiration Date: %s (UTC)"
                    % (x["name"], x["total"], x["expiry"] + ("T23:59:59" if new else " 23:59:59")))
        out("Result: %d CmContainer(s) found" % len(cm["containers"]))
    else:
        out("No license transfers found.")

elif tool == "olixtool":
    s = state["olicense"]
    out("Olixtool version 4.6.0\nOlixtool copyright (c) 2004-2023 Optimal Systems GmbH")
    if s.get("down"):
        out("Error: Cannot connect to license server <%s:%s>: Connection refused" % (s["host"], s["port"]))
        sys.exit(1)
    out("Server: <%s:%s:1> - running Linux\n\nList of requested licenses:\n" % (s["host"], s["port"]))
    for a in s["applications"]:
        out("=" * 60 + "\nApplication: %s\nVersionRange: %s\nLicenser: %s\nLicensee: ACME Corp\nLicense-ID: %s\nModules:"
            % (a["name"], a["version"], a["vendor"], a["id"]))
        out("    Name; LicenseType; FloatCount; Expiration\n    " + "-" * 50)
        for x in a["features"]:
            out("    %s; ID_Floating; %d; %s 23:59:59;\n    %d FloatsLockedBy:" % (x["name"], x["total"], x["expiry"], len(x["checkouts"])))
            for c in x["checkouts"]:
                out("      %s@%s #%d" % (c["user"], c["host"], c.get("count", 1)))
    out("=" * 60)

elif tool == "i4blt":
    lum, eq = state["lum"], "=" * 75
    up = [s for h in (opt("-n") or "").split() for s in [find(lum["servers"], h)] if s]
    if "-H" in args:
        for h in lum["clusters"].get(opt("-N"), []):
            out("Server Name:            ip:%s\nServer Status:          %s" % (h, "Serving" if find(lum["servers"], h) else "Not Responding"))
    elif not up:
        out("ADM-10017: There are no active license servers")
    elif "-ln" in args:
        for s in up:
            out("  Server Name:     ip:%s\n  Server Type:     Network License Server" % s["host"])
    elif "-s" in args:
        out(eq + "\n=====================  S t a t u s   R e p o r t  =======================\n" + eq)
        for x in up[0]["features"]:
            out("\n     Vendor Name:      %s\n     Product Name:     %s\n     Product Version:  %s\n     License Type:     Concurrent Access\n"
                % (x["vendor"], x["name"], x["version"]))
            out("     Licenses  Concurrent Offline  Licenses In-Use\n     --------  ------------------  ---------------")
            out("     %-9d %-19d %d" % (x["total"], used(x), 0))
            if "co" in args:
                out("\n     --- User Information ---")
                for c in x["checkouts"]:
                    out("     User:             %-18s %d License(s)\n     Node:             %-18s Serial Number: 0\n     Group:            users              In-Use Since:  %s"
                        % (c["user"], c.get("count", 1), c["host"], when(c["start"]).strftime("%b %d %Y %H:%M:%S")))
            out(eq)
        out("=== End of Product Status Report ===")
    else:
        out(eq + "\n======================  P r o d u c t s  ==================================\n" + eq)
        for x in up[0]["features"]:
            out("\n     Vendor Name:      %s\n     Product Name:     %s\n     Product Version:  %s\n     ----------- License Information -----------"
                % (x["vendor"], x["name"], x["version"]))
            out("     %d Concurrent Access licenses\n     Start Date:  %s    Exp. Date:  %s\n" % (
                x["total"], day(x["issued"]).strftime("%b %d %Y %H:%M:%S"), day(x["expiry"]).strftime("%b %d %Y 23:59:59")) + eq)
        out("=== End of Product List ===")

elif tool == "selicutil":
    port, _, host = (opt("-s") or "@").partition("@")
    s = find(state.get("slickedit", []), host, port)
    if not s:
        out("selicutil: unable to connect to license server %s@%s" % (port, host))
        sys.exit(1)
    prop = lambda **p: "".join('<Property name="%s" value=%s/>' % (k, qa(str(v))) for k, v in p.items())
    out('<?xml version="1.0"?>\n<Status servertime="%s" uptime="3d 2h">\n  <Licenses>' % now.strftime("%Y-%m-%d %H:%M:%SZ"))
    for x in s["features"]:
        out("    <License>%s</License>" % prop(ProductID=x["name"], LicenseCount=x["total"], IssueDate=x["issued"] + " 00:00:00Z",
                                                Vendor="SlickEdit", Version=x["version"]))
    out("  </Licenses>\n  <Checkouts>")
    for x, c in checkouts(s):
        out("    <Checkout>%s</Checkout>" % prop(Host=c["host"], ProductID=x["name"].lower(), User=c["user"], Vendor="SlickEdit",
                                                 Start=when(c["start"]).strftime("%Y-%m-%d %H:%M:%SZ")))
    out("  </Checkouts>\n</Status>")

elif tool == "DSLicSrv":
    out("License Administration Tool Version 6.218.0 Built on Mar 3, 2023 10:11:12.")
    s = None
    while True:
        sys.stdout.write("admin >")
        sys.stdout.flush()
        cmd = sys.stdin.readline().split()
        if not cmd or cmd[0] == "quit":
            break
        if cmd[0] == "connect":
            s = find(state.get("dsls", []), cmd[1], cmd[2])
            if s and s.get("password"):
                sys.stdin.readline()
            out(("Connected to %s:%s" if s else "ERROR: cannot connect to %s:%s") % (cmd[1], cmd[2]))
        elif not s:
            out("No server connection")
        elif cmd[0] == "getConfig":
            out("Computer name: %s\nAdministration port: %s\nLicensing port: 4085" % (s["host"], s["port"]))
        elif cmd[0] == "getLicenseInfo":
            cols = ["Status", "Feature", "Editor", "Model", "Quantity", "StartDate", "EndDate", "CustomerId", "CustomerCountry"]
            rows = [cols] + [["Active", "%s-%s" % (x["name"], x["version"]), "Dassault Systemes", "ConcurrentUser", str(x["total"]),
                              x["issued"] + " 00:00 UTC", x["expiry"] + " 23:59 UTC", "200000000", "FRA"] for x in s["features"]]
            w = [max(len(r[i]) for r in rows) + 2 for i in range(len(cols))]
            out("\n".join("".join(v.ljust(w[i]) for i, v in enumerate(r)) for r in rows))
        elif cmd[0] == "getLicenseUsage":
            out("Usage of licenses on server %s:%s" % (s["host"], s["port"]))
            us = lambda t: t.strftime("%b ") + str(t.day) + t.strftime(", %Y ") + t.strftime("%I:%M:%S %p").lstrip("0")
            for x in s["features"]:
                e = us(day(x["expiry"]).replace(hour=23, minute=59, second=59))
                out("%s-%s maxReleaseNumber: 28 maxReleaseDate: %s expirationDate: %s type: ConcurrentUser count: %d inuse: %d customerId: 200000000 "
                    % (x["name"], x["version"], e, e, x["total"], used(x)))
                for c in x["checkouts"]:
                    t = us(when(c["start"]))
                    out("   internal Id: %d granted since: %s\n   %s (%s_%d) %s granted since: %s" % (c["handle"], t, c["host"], c["host"], c["handle"], c["user"], t))
        elif cmd[0] == "disconnect":
            out("Disconnected")
            s = None

elif tool == "monitorlm":
    s = find(state.get("mathlm", []), args[0])
    if not s:
        out("monitorlm: MathLM server %s could not be contacted" % args[0])
        sys.exit(1)
    out("MathLM Server Monitor\nVersion : 12.1\nDate : %s\n\nLicense Usage Summary:" % now.strftime("%A, %B %d %Y %H:%M:%S"))
    out("License              Class          In Use  Authorized\n" + "-" * 49)
    for x in s["features"]:
        out("%-20s %-14s %-7d %d" % (x["name"], x["version"], used(x), x["total"]))
    out("\nLicenses in Use:\nLicense              Class   ID      User          Host                Duration\n" + "-" * 54)
    for x, c in checkouts(s):
        d = now - when(c["start"])
        dur = "%dd %02dh" % (d.days, d.seconds // 3600) if d.days else "%02d:%02d:%02d" % (d.seconds // 3600, d.seconds // 60 % 60, d.seconds % 60)
        out(x["name"].ljust(21) + x["version"][:7].ljust(8) + str(c["handle"]).ljust(8) + c["user"].ljust(14) + c["host"].ljust(20) + dur.rjust(8))

elif tool == "ElmMonitor":
    host = next((a.split(":", 1)[1] for a in args if a.lower().startswith("/servername:")), "")
    s = find(state.get("eplan", []), host)
    out("ELM Monitor V5.1")
    if not s:
        out("Error: no connection to license server %s" % host)
        sys.exit(1)
    stamp = lambda t: t.strftime("%d.%m.%y %H:%M:%S")
    out("\nServer generated at %s\nValid until: %s" % (stamp(now), day(s["expiry"]).strftime("%d.%B %Y")))
    out("Summary of license usage\nGroup\tVendor key\tProduct name\tQuantity\tFree")
    for x in s["features"]:
        out("1\tEPLAN\t%s\t%d\t%d" % (x["name"], x["total"], x["total"]))
    out("\nSummary of pool source bundle\nVendor key\tProduct name\tQuantity\tFree\n")
    out("State of used License\t%s\nClient name\tClient number\tIP\tEndpoint\tDate\tTime\tStatus\tQuantity\tFree\tOp\tInc. borrowed\tRemarks\tSystem time\tProduct name"
        % now.strftime("%a. %d.%m.%y %H:%M:%S"))
    for x in s["features"]:
        free = x["total"]
        for c in sorted(x["checkouts"], key=lambda c: when(c["start"])):
            free -= c.get("count", 1)
            out("%s@%s/%d\t%d\t%s\t%s\t%s\t%s\tOK\t%d\t%d\tTAKE\t0\t\t%s\t%s" % (c["user"], c["host"], c["handle"], c["handle"], c["ip"], c["host"],
                stamp(when(c["start"])), when(c["start"]).strftime("%H:%M:%S"), x["total"], free, stamp(now), x["name"]))
    out()

elif tool == "beta_lm_stat":
    port, _, host = (opt("-h") or "@").partition("@")
    s = find(state.get("beta", []), host, port)
    out("BETA CAE Systems License Manager status, v4.3")
    if not s:
        out("beta_lm_stat: Cannot connect to license server %s@%s: Connection refused" % (port, host))
        sys.exit(1)
    if not s.get("master", True):
        out("Not a Master instance of License daemon.  Please contact your LAG Administrator for details.")
        sys.exit(1)
    out("Server: %s@%s (Master)\n\nUSER NAME@HOST                 | FEATURE          | PACKAGE            | START TIME" % (port, host))
    for x, c in checkouts(s):
        out("%-30s | %-16s | %-18s | %s" % ("%s@%s(:0)" % (c["user"], c["host"]), x["name"], "PACKAGE:" + x["package"],
                                           when(c["start"]).strftime("%a %b %d %H:%M:%S %Y")))
    out("\nSTATUS REPORT\nPACKAGE               | ISSUED           | EXPIRE           | CREDIT       |")
    for p in sorted({x["package"] for x in s["features"]}):
        x = next(x for x in s["features"] if x["package"] == p)
        out("%-21s | %-16s | %-16s | %12d |" % (p, day(x["issued"]).strftime("%a %b %d %Y"), day(x["expiry"]).strftime("%a %b %d %Y"), x["total"]))
    out("PACKAGE:FEATURE | LIC_LIS_PK | USED | AVAIL | PER_USER |")
    for x in s["features"]:
        out("%s:%s | %d | %d | %d | 1 |" % (x["package"], x["name"], x["total"], used(x), x["total"] - used(x)))
