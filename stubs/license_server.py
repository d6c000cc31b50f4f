#!/usr/bin/env python3
"""Stand-in for the licence activation server. It is not the real server: it answers every
activation or validation request with a refusal ({"status": "invalid_key"}), in the JSON format
that TormeRa.Licensing.LicenseService reads, so no key ever activates the licensed edition.

Run:  python3 stubs/license_server.py [port]      (listens on 127.0.0.1, default port 8765)
Then: TORMERA_ACTIVATION_URL=http://127.0.0.1:8765/ points the program at it.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"status": "invalid_key", "message": "This licence key is not valid."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = HTTPServer(("127.0.0.1", port), RefusingHandler)
    print(f"licence server stand-in on http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()
