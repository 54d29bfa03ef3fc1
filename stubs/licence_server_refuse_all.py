#!/usr/bin/env python3
"""Stand-in for the licence web site that Animation.LicenseGate asks (host LIC).

It refuses every key.  LicenseGate posts {"cle": ..., "empreinte": ...} to
<site><path> and reads the JSON answer {valide, raison, email, statut, expireLe}.
This server answers every POST with valide=false and the "unknown key" reason,
so the gate shows its key dialog and lets nothing through.  It never makes,
stores or accepts a key.  GET requests (the gate's reachability probe before it
opens a page of the site) get a short page saying that no key is accepted.

It also takes the support requests that Dashboard/CaptureForm.cs posts to <site>/support
(a multipart form) and keeps each one as a folder under FOLDER (third argument, default
./support-requests): its text fields as .txt files, its screenshots under their file names.  The
answer gives the number of requests kept so far (under GetString9884, the key the form reads).
That path checks no key and gives none.

The reason text is the entry LicenseGate compares with for "unknown key"
(StringResources.GetString8457()); in the placeholder string block each entry
reads as its accessor's own name.  Pass another text as second argument if the
block changes.

Usage: python3 licence_server_refuse_all.py [PORT] [REASON] [FOLDER]   (default 47950)
The build names the site in an AssemblyMetadata attribute, e.g.
http://127.0.0.1:47950/licence
"""
import email.parser
import email.policy
import json
import os
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 47950
REASON_UNKNOWN_KEY = sys.argv[2] if len(sys.argv) > 2 and sys.argv[2] else "GetString8457"
SUPPORT = os.path.abspath(sys.argv[3] if len(sys.argv) > 3 else "support-requests")


def keep_support_request(content_type, raw):
    """Keeps one multipart support request in a new folder; returns how many are kept."""
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + raw)
    folder = os.path.join(SUPPORT, "%d" % time.time_ns())
    os.makedirs(folder)
    for part in message.iter_parts():
        name = part.get_filename() or (part.get_param("name", header="content-disposition") or "part") + ".txt"
        with open(os.path.join(folder, re.sub(r"[^A-Za-z0-9._-]", "_", name)), "wb") as f:
            f.write(part.get_payload(decode=True) or b"")
    return len(os.listdir(SUPPORT))


class RefuseAll(BaseHTTPRequestHandler):
    def _send(self, code, body, content_type):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length > 0 else b""
        if self.path.rstrip("/").endswith("/support"):
            kept = keep_support_request(self.headers.get("Content-Type") or "", raw)
            self.log_message("support request %d kept in %s", kept, SUPPORT)
            return self._send(200, json.dumps({"GetString9884": kept}), "application/json; charset=utf-8")
        try:
            asked = json.loads(raw or b"{}")
        except ValueError:
            asked = {}
        # Whatever key comes in, the answer is the same refusal.
        answer = {
            "valide": False,
            "raison": REASON_UNKNOWN_KEY,
            "email": "",
            "statut": None,
            "expireLe": None,
        }
        self.log_message("refused key %r", asked.get("cle") if isinstance(asked, dict) else None)
        self._send(200, json.dumps(answer), "application/json; charset=utf-8")

    def do_GET(self):
        self._send(200, "<html><body>Licence server stand-in: no key is accepted.</body></html>",
                   "text/html; charset=utf-8")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), RefuseAll)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
