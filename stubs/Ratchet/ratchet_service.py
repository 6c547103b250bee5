#!/usr/bin/env python3
"""Stand-in for SOLMEVIO's Ratchet update service, which can't be reached from here.

Answers every GET on 127.0.0.1 with the newest version, its release-notes link and the notice
texts given on the command line, as JSON. Prints each request's query (product and version).
Usage: ratchet_service.py PORT VERSION [RELEASE_NOTES_URL] [TEXT] [RATCHET_TEXT]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, version = int(sys.argv[1]), sys.argv[2]
answer = {"version": version}
for key, index in (("releaseNotesUrl", 3), ("text", 4), ("ratchetText", 5)):
    if len(sys.argv) > index:
        answer[key] = sys.argv[index]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print("asked:", self.path, flush=True)


server = HTTPServer(("127.0.0.1", port), Handler)
print(f"Ratchet service stand-in listening on 127.0.0.1:{port}", flush=True)
server.serve_forever()
