#!/usr/bin/env python3
"""Stand-in for the product service, on this machine only (the real service is not available here).

It refuses every activation and every release (403), as a licence server stand-in must, and serves
the update document from version.json beside this file, read again on each request so it may be
edited while the server runs. Anything else is 404.

Usage: server.py PORT CERT.pem KEY.pem   (HTTPS on localhost)
"""
import http.server
import json
import os
import ssl
import sys

VERSION_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "version.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        # The request body is read and dropped; the answer never depends on it.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/api/activate", "/api/deactivate"):
            self.answer(403, json.dumps({"error": "Activation is refused by this stand-in."}).encode())
        else:
            self.answer(404, b"{}")

    def do_GET(self):
        if self.path == "/version.json":
            with open(VERSION_FILE, "rb") as document:
                self.answer(200, document.read())
        else:
            self.answer(404, b"{}")


def main():
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = http.server.ThreadingHTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    # The handshake runs in each request's thread, so a slow client cannot hold up the others.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("product service stand-in on https://localhost:%d/" % port, file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
