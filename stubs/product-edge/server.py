#!/usr/bin/env python3
"""Stand-in for Product Edge, the store's local web server (not part of this repository).

Serves /health, an HTML /dashboard that links to its own origin and registers the PWA service worker,
/sw.js, and echoes every other request (method, path, query, headers, body) as JSON.
Usage: server.py [port]   (default 47831, on 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ORIGIN = "http://127.0.0.1:47831"
DASHBOARD = f"""<!doctype html>
<html><head><title>Product Edge</title>
<link rel="manifest" href="{ORIGIN}/manifest.webmanifest">
<script id="vite-plugin-pwa:register-sw" src="/registerSW.js"></script>
</head><body><h1>Dashboard</h1><a href="{ORIGIN}/orders">Orders</a>
<script>window.API_BASE = "{ORIGIN}/api";</script></body></html>"""
SERVICE_WORKER = "self.addEventListener('fetch', () => {}); // precache of the edge"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, content_type, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def handle_any(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        if url.path == "/health":
            self.answer(200, "text/plain", "ok")
        elif url.path == "/dashboard":
            self.answer(200, "text/html; charset=utf-8", DASHBOARD)
        elif url.path == "/sw.js":
            self.answer(200, "application/javascript", SERVICE_WORKER)
        else:
            echo = {"method": self.command, "path": url.path, "query": parse_qs(url.query),
                    "headers": dict(self.headers.items()), "body": body}
            self.answer(200, "application/json", json.dumps(echo))

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_OPTIONS = handle_any


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 47831), Handler).serve_forever()
