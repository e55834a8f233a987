#!/usr/bin/python3
"""Stand-in for the customer's SMTP mail server: accepts every message on loopback and stores it,
as received, in <dir>/<n>.eml (aiosmtpd). Usage: smtp_sink.py <port> <dir>"""
import os, sys, time, itertools
from aiosmtpd.controller import Controller

class Store:
    def __init__(self, folder):
        self.folder, self.count = folder, itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.folder, "%d.eml" % next(self.count))
        with open(name + ".tmp", "wb") as f:
            f.write(envelope.original_content or envelope.content)
        os.rename(name + ".tmp", name)
        return "250 OK"

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)
Controller(Store(folder), hostname="127.0.0.1", port=port).start()
while True:
    time.sleep(3600)
