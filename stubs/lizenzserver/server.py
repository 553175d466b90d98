#!/usr/bin/env python3
# Stand-in for the licence server, a host these machines lack. On 127.0.0.1 it answers every call
# with a refusal in the server's error format (HTTP 200, {"success": false, "error": {...}}), so
# nothing is ever unlocked. Usage: python3 server.py [port]   (0 or none: a free port). The port is
# printed as the first line. LizenzClient(new Uri("http://127.0.0.1:<port>/")) talks to it.
import http.server
import json
import sys

ABSAGE = json.dumps({"success": False, "error": {
    "code": "server_fehler", "message": "Auf diesem Rechner gibt es keinen Lizenzserver."}}).encode("utf-8")


class Absage(http.server.BaseHTTPRequestHandler):
    def antworten(self):
        laenge = int(self.headers.get("Content-Length") or 0)
        if laenge:
            self.rfile.read(laenge)
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(ABSAGE)))
        self.end_headers()
        self.wfile.write(ABSAGE)

    do_GET = do_POST = do_PUT = do_DELETE = antworten

    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
with http.server.ThreadingHTTPServer(("127.0.0.1", port), Absage) as server:
    print(server.server_address[1], flush=True)
    server.serve_forever()
