#!/usr/bin/env python3
"""Stand-in for the portal's SMS gateway and backup service, which can't be reached here.
Usage: portal.py PORT OUTBOX. It listens on 127.0.0.1:PORT; the program reaches it as its HTTP proxy
(http_proxy=http://127.0.0.1:PORT). Each message it accepts is appended to OUTBOX as one JSON line."""
import json
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

port, outbox = int(sys.argv[1]), sys.argv[2]
sent = 0


class Portal(BaseHTTPRequestHandler):
    def accept(self, message):
        global sent
        sent += 1
        message["id"] = str(sent)
        with open(outbox, "a") as f:
            f.write(json.dumps(message) + "\n")
        self.reply(200, {"status": "0", "id": str(sent)})

    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/admin/sms-send-dev.php":
            return self.reply(404, {"status": "1", "message": "not found"})
        try:
            m = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.reply(200, {"status": "1", "message": "the body is not JSON"})
        if m.get("action") != "send":
            return self.reply(200, {"status": "1", "message": "action must be send"})
        if not str(m.get("toPhone", "")).isdigit():
            return self.reply(200, {"status": "1", "message": "toPhone must be digits only"})
        if not m.get("text"):
            return self.reply(200, {"status": "1", "message": "text is empty"})
        self.accept(m)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/admin/notification.php":
            return self.reply(404, {"status": "1", "message": "not found"})
        q = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        if not q.get("message", "").startswith("sms:"):
            return self.reply(200, {"status": "1", "message": "backup: message must start with sms:"})
        if not q.get("text"):
            return self.reply(200, {"status": "1", "message": "backup: no text to send"})
        q["backup"] = True
        self.accept(q)


HTTPServer(("127.0.0.1", port), Portal).serve_forever()
