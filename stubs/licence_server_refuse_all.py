#!/usr/bin/env python3
"""Stand-in for the licence web site that Animation.LicenseGate asks (host LIC).

It refuses every key.  LicenseGate posts {"cle": ..., "empreinte": ...} to
<site><path> and reads the JSON answer {valide, raison, email, statut, expireLe}.
This server answers every POST with valide=false and the "unknown key" reason,
so the gate shows its key dialog and lets nothing through.  It never makes,
stores or accepts a key.  GET requests (the gate's reachability probe before it
opens a page of the site) get a short page saying that no key is accepted.

The reason text is the entry LicenseGate compares with for "unknown key"
(StringResources.GetString8457()); in the placeholder string block each entry
reads as its accessor's own name.  Pass another text as second argument if the
block changes.

Usage: python3 licence_server_refuse_all.py [PORT] [REASON]   (default 47950)
The build names the site in an AssemblyMetadata attribute, e.g.
http://127.0.0.1:47950/licence
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 47950
REASON_UNKNOWN_KEY = sys.argv[2] if len(sys.argv) > 2 else "GetString8457"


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
