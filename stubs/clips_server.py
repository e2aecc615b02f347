#!/usr/bin/env python3
"""Stand-in for the product's server, clips.example, which can't be had here.

Over HTTPS on 127.0.0.1:443 it serves the files of one folder under /downloads/ (by default
out/downloads, where stubs/pack.sh puts the payload) and takes the failure reports that the
installer posts to /installer/failures, printing each one. Its certificate, self-signed for
clips.example, is made with openssl when it is first run and kept in stubs/cert/.
"""
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
CERT = os.path.join(HERE, "cert")
FOLDER = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "..", "out", "downloads"))


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=FOLDER, **kwargs)

    def do_GET(self):
        if not self.path.startswith("/downloads/"):
            return self.send_error(404)
        self.path = self.path[len("/downloads"):]
        super().do_GET()

    def do_POST(self):
        if self.path != "/installer/failures":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        print("failure report:", {k: v[0] for k, v in urllib.parse.parse_qs(body).items()}, flush=True)
        self.send_response(204)
        self.end_headers()


def main():
    os.makedirs(CERT, exist_ok=True)
    key, crt = os.path.join(CERT, "clips.example.key"), os.path.join(CERT, "clips.example.crt")
    if not os.path.exists(crt):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                        "-keyout", key, "-out", crt, "-subj", "/CN=clips.example",
                        "-addext", "subjectAltName=DNS:clips.example"], check=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(crt, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("clips.example stand-in: serving", FOLDER, "under /downloads/; certificate", crt, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
