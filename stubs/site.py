#!/usr/bin/env python3
"""Stand-in for the download site https://tvsetup.example/indir/, which can't be had here.

Serves HTTPS on 127.0.0.1:443 (start.sh maps the name to it and makes the certificate):
/indir/samsung.json, a manifest whose URLs and SHA-256 values are worked out at start from the
files it serves, and the files themselves, CaltatecSamsung.exe (the helper stand-in) and
Caltatec.wgt (built here from stubs/wgt, stored uncompressed). Usage: site.py WWW CERT KEY
"""
import hashlib, http.server, json, os, ssl, sys, zipfile

www, cert, key = sys.argv[1:4]
prefix = "https://tvsetup.example/indir/"
here = os.path.dirname(os.path.abspath(__file__))

with zipfile.ZipFile(os.path.join(www, "Caltatec.wgt"), "w", zipfile.ZIP_STORED) as wgt:
    for name in ("config.xml", "index.html"):
        wgt.write(os.path.join(here, "wgt", name), name)

def sha(name):
    with open(os.path.join(www, name), "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()

manifest = json.dumps({
    "helperUrl": prefix + "CaltatecSamsung.exe", "helperSha256": sha("CaltatecSamsung.exe"),
    "wgtUrl": prefix + "Caltatec.wgt", "wgtSha256": sha("Caltatec.wgt"),
}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split("?")[0][len("/indir/"):] if self.path.startswith("/indir/") else ""
        if name == "samsung.json":
            body = manifest
        elif name in ("CaltatecSamsung.exe", "Caltatec.wgt"):
            # Read at each request, so a file changed after start no longer matches the manifest.
            with open(os.path.join(www, name), "rb") as f:
                body = f.read()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving " + prefix, flush=True)
server.serve_forever()
