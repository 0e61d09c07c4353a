#!/usr/bin/env python3
"""Stand-in for the vendor site https://www.obrotec.example, for running BlobInstallMgr here.

It is not the vendor's site. On 127.0.0.1 it serves GET /bin/<file> from the folder named at its
start, and answers every licence request (POST /edd-sl, Easy Digital Downloads Software Licensing)
with a refusal: never "valid", never "deactivated".

Usage: site.py <folder> [port]    (port 0, the default, takes a free one; the address is printed)
"""
import http.server
import json
import os
import sys
import urllib.parse


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlparse(self.path).path)
        name = path[len("/bin/"):] if path.startswith("/bin/") else ""
        file = os.path.join(self.server.folder, name)
        if not name or "/" in name or "\\" in name or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            self.reply("application/octet-stream", f.read())

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        if urllib.parse.urlparse(self.path).path != "/edd-sl":
            self.send_error(404)
            return
        action = form.get("edd_action", [""])[0]
        refusal = "failed" if action == "deactivate_license" else "invalid"
        self.reply("application/json", json.dumps({"success": False, "license": refusal}).encode())

    def reply(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Site)
    server.folder = sys.argv[1]
    print("http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
