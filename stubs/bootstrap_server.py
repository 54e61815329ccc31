#!/usr/bin/env python3
"""Small replacement of the vendor's bootstrap (update) server, for trying the update check here.

It serves what OnlineService.Load reads:
  GET /api/v1/bootstrap?tool=SLUG&platform=...&app_version=...
      -> {"tools": [{"slug": SLUG, "latest_version": {version, download_api_url, sha256,
          update_mode, release_notes, direct_url}}], "ads": [], "contacts": []}
  GET /api/v1/download/<file name>  -> the release file itself
The release file and its version come from the command line; its SHA-256 is computed from the file.
Ads and contacts belong to the vendor's ad/contact service, which is not rebuilt: they stay empty,
so the program shows its own defaults.

  python3 stubs/bootstrap_server.py --file BackupTool.exe --version 9.9 [--port 8765] [--notes "..."] [--mandatory]
"""
import argparse
import hashlib
import json
import os
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--file", required=True, help="release file served as the update")
    ap.add_argument("--version", required=True, help="version announced for it")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--notes", default="")
    ap.add_argument("--mandatory", action="store_true")
    args = ap.parse_args()

    name = os.path.basename(args.file)
    download = "/api/v1/download/" + urllib.parse.quote(name)

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urllib.parse.urlparse(self.path)
            if url.path == "/api/v1/bootstrap":
                slug = urllib.parse.parse_qs(url.query).get("tool", [""])[0]
                with open(args.file, "rb") as f:
                    sha = hashlib.sha256(f.read()).hexdigest()
                latest = {"version": args.version, "download_api_url": download, "sha256": sha,
                          "update_mode": "mandatory" if args.mandatory else "normal",
                          "release_notes": args.notes or ("版本 " + args.version), "direct_url": ""}
                body = json.dumps({"tools": [{"slug": slug, "latest_version": latest}], "ads": [], "contacts": []},
                                  ensure_ascii=False).encode("utf-8")
                self.reply(200, "application/json; charset=utf-8", body)
            elif url.path == download:
                with open(args.file, "rb") as f:
                    self.reply(200, "application/octet-stream", f.read())
            else:
                self.reply(404, "text/plain", b"not found")

        def reply(self, code, ctype, body):
            self.send_response(code)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("bootstrap stub on http://%s:%d/api/v1/bootstrap serving %s as %s" % (args.host, args.port, name, args.version), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
