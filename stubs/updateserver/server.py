#!/usr/bin/env python3
# Stand-in for the update server, a host these machines lack. Serves the files of this folder on
# 127.0.0.1: version.json (the release notice), changelog.json and the download it names.
# Usage: python3 server.py [port]   (0 or none: a free port). The port is printed as the first line.
# Point the program at it: ERECHNUNG_UPDATE=http://127.0.0.1:<port>/
import functools
import http.server
import os
import sys


class Leise(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass


ordner = os.path.dirname(os.path.abspath(__file__))
port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
with http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Leise, directory=ordner)) as server:
    print(server.server_address[1], flush=True)
    server.serve_forever()
