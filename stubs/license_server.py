#!/usr/bin/env python3
"""Stand-in for the licence and update control server (RALDATIX_CONTROL_URL).

It always refuses a licence: /api/license/verify answers allowed:false with a lock message that
names the key it was sent. Started with --update-zip and --update-version it also offers that
update and serves the file under /updates/. /api/license/offline answers 204.
With --cert and --key it serves over TLS, which the editor's updater needs for its download.
"""
import argparse
import base64
import hashlib
import json
import os
import ssl
from datetime import datetime, timezone
from http.server import HTTPServer, BaseHTTPRequestHandler


class Handler(BaseHTTPRequestHandler):
    update = None  # (path, version, sha256) when an update is offered
    scheme = "http"

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}

    def send(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        if body:
            self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        request = self.read_json()
        if self.path == "/api/license/offline":
            self.send(204)
        elif self.path == "/api/license/verify":
            key = request.get("licenseKey") or ""
            payload = {
                "allowed": False,
                "status": "suspended",
                "lockMessage": "Lisans anahtarı %s bu sunucuda etkin değil." % key,
                "serverTime": datetime.now(timezone.utc).isoformat(),
                "offlineGraceHours": 24,
            }
            if self.update:
                path, version, digest = self.update
                payload["update"] = {
                    "available": True,
                    "mandatory": False,
                    "version": version,
                    "downloadUrl": "%s://%s/updates/%s" % (self.scheme, self.headers.get("Host"), os.path.basename(path)),
                    "sha256": digest,
                    "releaseNotes": "",
                }
            text = json.dumps(payload).encode()
            envelope = {"payload": payload, "payloadBase64": base64.b64encode(text).decode(), "signature": "", "algorithm": "none"}
            self.send(200, json.dumps(envelope).encode())
        else:
            self.send(404)

    def do_GET(self):
        if self.update and self.path == "/updates/" + os.path.basename(self.update[0]):
            with open(self.update[0], "rb") as file:
                self.send(200, file.read(), "application/zip")
        else:
            self.send(404)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--update-zip")
    parser.add_argument("--update-version")
    parser.add_argument("--cert")
    parser.add_argument("--key")
    args = parser.parse_args()
    if args.update_zip:
        with open(args.update_zip, "rb") as file:
            Handler.update = (args.update_zip, args.update_version or "0.0.0", hashlib.sha256(file.read()).hexdigest())
    server = HTTPServer((args.host, args.port), Handler)
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        Handler.scheme = "https"
    print("listening on %s://%s:%d" % (Handler.scheme, args.host, server.server_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
