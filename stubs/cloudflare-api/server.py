#!/usr/bin/env python3
"""Stand-in for the Cloudflare API v4 (not part of this repository).

Serves, under http://127.0.0.1:PORT/client/v4/, every endpoint Setup's CloudflareProvisioner calls: token verify,
zones, DNS records, Cloudflare Tunnels (cfd_tunnel: list, get, create, configurations, token) and Access
applications (list, delete), over one in-memory account with one zone, example.com, and one accepted API token.
The account starts with an office tunnel, a CNAME pos.example.com pointing at it, an A record www.example.com
and Access applications on pos.example.com, so reuse, refusal and removal can be seen.
Tunnel tokens are base64 JSON {"a": account, "t": tunnel id, "s": secret}, as the connector stand-in reads them.
Usage: server.py [port]   (default 8787, on 127.0.0.1)
"""
import base64
import json
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

TOKEN = "cf-stand-in-api-token-0001"
ACCOUNT = {"id": "8a2c4e6f0b1d3f5a7c9e1b3d5f7a9c0e", "name": "Example Store"}
ZONE = {"id": "3f9b1d7c5e2a4c6e8a0b2d4f6a8c0e1b", "name": "example.com", "status": "active", "account": ACCOUNT}
OFFICE = str(uuid.uuid4())
TUNNELS = {OFFICE: {"id": OFFICE, "name": "office-connector", "secret": base64.b64encode(b"office" * 6).decode(),
                    "config": {"ingress": [{"hostname": "office.example.com", "service": "http://localhost:8080"},
                                           {"service": "http_status:404"}]}}}
DNS = [{"id": uuid.uuid4().hex, "type": "CNAME", "name": "pos.example.com", "content": f"{OFFICE}.cfargotunnel.com", "proxied": True},
       {"id": uuid.uuid4().hex, "type": "A", "name": "www.example.com", "content": "192.0.2.10", "proxied": True}]
APPS = [{"id": str(uuid.uuid4()), "type": "self_hosted", "domain": "pos.example.com", "name": "POS login code"},
        {"id": str(uuid.uuid4()), "type": "bookmark", "domain": "pos.example.com", "name": "POS bookmark"},
        {"id": str(uuid.uuid4()), "type": "self_hosted", "domain": "pos.example.com/admin", "name": "POS admin"}]


def tunnel_view(tunnel):
    return {key: value for key, value in tunnel.items() if key not in ("secret", "config")}


def route(method, path, query, body):
    """Returns (status, result) or (status, error message)."""
    account, zone = ACCOUNT["id"], ZONE["id"]
    if (method, path) == ("GET", "user/tokens/verify"):
        return 200, {"id": "stand-in", "status": "active"}
    if (method, path) == ("GET", "zones"):
        return 200, [ZONE]
    if path == f"zones/{zone}/dns_records":
        if method == "GET":
            return 200, [record for record in DNS if record["name"] == query.get("name", record["name"])]
        record = {"id": uuid.uuid4().hex, **{key: body[key] for key in ("type", "name", "content", "proxied") if key in body}}
        DNS.append(record)
        return 200, record
    if path == f"accounts/{account}/cfd_tunnel":
        if method == "GET":
            return 200, [tunnel_view(tunnel) for tunnel in TUNNELS.values()]
        tunnel = {"id": str(uuid.uuid4()), "name": body["name"], "secret": body["tunnel_secret"], "config": None}
        TUNNELS[tunnel["id"]] = tunnel
        return 200, tunnel_view(tunnel)
    match = re.fullmatch(f"accounts/{account}/cfd_tunnel/([^/]+)(/configurations|/token)?", path)
    if match:
        tunnel = TUNNELS.get(match[1])
        if tunnel is None:
            return 404, "Tunnel not found"
        if match[2] == "/token":
            return 200, base64.b64encode(json.dumps({"a": account, "t": tunnel["id"], "s": tunnel["secret"]}).encode()).decode()
        if match[2] and method == "PUT":
            tunnel["config"] = body["config"]
        return 200, {"tunnel_id": tunnel["id"], "config": tunnel["config"]} if match[2] else tunnel_view(tunnel)
    if (method, path) == ("GET", f"accounts/{account}/access/apps"):
        domain = query.get("domain", "")
        exact = query.get("exact") == "true"
        return 200, [app for app in APPS if (app["domain"] == domain if exact else domain in app["domain"])]
    match = re.fullmatch(f"accounts/{account}/access/apps/([^/]+)", path)
    if match and method == "DELETE":
        if not any(app["id"] == match[1] for app in APPS):
            return 404, "Access application not found"
        APPS[:] = [app for app in APPS if app["id"] != match[1]]
        return 200, {"id": match[1]}
    return 404, f"{method} {path} is not served by this stand-in"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self):
        url = urlsplit(self.path)
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.headers.get("Authorization") != f"Bearer {TOKEN}":
            status, result = 401, "Invalid API Token"
        else:
            query = {key: values[0] for key, values in parse_qs(url.query).items()}
            status, result = route(self.command, url.path.removeprefix("/client/v4/"), query, body)
        answer = {"success": True, "errors": [], "messages": [], "result": result} if status == 200 else \
            {"success": False, "errors": [{"code": 1000 if status == 401 else 1003, "message": result}], "messages": [], "result": None}
        data = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8787), Handler).serve_forever()
