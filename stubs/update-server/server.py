"""Stand-in for the maker's update server (https://accounting.panel-dortavio.example/downloads/).

Serves, on 127.0.0.1, /downloads/latest.json, the manifest that UpdateClient.Parse (src/UpdateAndLabel.cs)
takes, computed from the installer file it is given, and /downloads/PelvoTor-Setup-VERSION-x64.exe,
that file's bytes as they are when asked for. Standard library only.

    python3 stubs/update-server/server.py --version 0.21.0 --file INSTALLER [--port 8765]
"""
import argparse, hashlib, http.server, json, os

options = argparse.ArgumentParser()
options.add_argument("--version", required=True)
options.add_argument("--file", required=True)
options.add_argument("--port", type=int, default=8765)
options.add_argument("--sync-protocol", type=int, default=1)
args = options.parse_args()
with open(args.file, "rb") as f:
    data = f.read()
name = "PelvoTor-Setup-%s-x64.exe" % args.version
manifest = json.dumps({"version": args.version, "platform": "windows-x64", "file": name, "url": "/downloads/" + name,
                       "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data), "syncProtocol": args.sync_protocol}).encode()


class Downloads(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/downloads/latest.json":
            body, kind = manifest, "application/json"
        elif self.path == "/downloads/" + name and os.path.isfile(args.file):
            with open(args.file, "rb") as f:
                body, kind = f.read(), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Downloads)
print("serving %s %s on http://127.0.0.1:%d/" % (name, args.version, args.port), flush=True)
server.serve_forever()
