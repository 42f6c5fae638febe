#!/usr/bin/env python3
"""A stand-in for the CPU Guard licence server, which can't be had here.

It takes the program's requests (a form post to /register or /check) and answers every one
the way the real server answers a key it does not know: status=NotFound. It never answers Ok,
so nothing run against it gets past the licence check.

    python3 stubs/licence_server.py [PORT]     (0 or none: any free port)

It listens on 127.0.0.1, prints the port it got on one line, and serves until stopped.
Point the program at it with CPUGUARD_LICENCE_SERVER=http://127.0.0.1:PORT.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

ANSWER = (b"status=NotFound\n"
          b"message=This key is not known. Copy it again from your account page on licences.example.\n")


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        # Read the form so the client is not cut off while sending; what it says changes nothing.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(ANSWER)))
        self.end_headers()
        self.wfile.write(ANSWER)

    do_GET = do_POST

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print(server.server_address[1], flush=True)
server.serve_forever()
