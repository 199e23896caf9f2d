#!/usr/bin/env python3
"""Stand-in for Supabase, the hosted database behind Gateway Administration (not part of this repository).

Serves over HTTPS, with a certificate for localhost that it makes and adds to the system's trusted store
(update-ca-certificates, which Debian's ca-certificates-mono passes on to Mono), the Mobile Gateway RPCs
  POST /rest/v1/rpc/mobile_gateway_request_device
  POST /rest/v1/rpc/mobile_gateway_submit_device_profile
  POST /rest/v1/rpc/mobile_gateway_redeem_installation_code
and the table access Gateway Administration uses to read, approve or deny a device request:
  GET|PATCH /rest/v1/mobile_gateway_devices?request_code=eq.CODE   (PATCH body {"status": "approved"})
over the sites, one-time installation codes and devices read from data.json at start (kept in memory).
Usage: server.py [port]   (default 54321, on 127.0.0.1: https://localhost:54321)
"""
import json
import os
import secrets
import shutil
import ssl
import subprocess
import sys
import tempfile
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "data.json")) as file:
    DATA = json.load(file)
LOCK = threading.Lock()
TRUSTED = "/usr/local/share/ca-certificates/oblaro-supabase-stand-in.crt"


def make_trusted_certificate():
    folder = os.path.join(tempfile.gettempdir(), "oblaro-supabase-stand-in")
    certificate, key = os.path.join(folder, "localhost.crt"), os.path.join(folder, "localhost.key")
    if not os.path.exists(certificate):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-addext", "basicConstraints=critical,CA:TRUE",
                        "-keyout", key, "-out", certificate], check=True, capture_output=True)
    if not os.path.exists(TRUSTED) or open(TRUSTED).read() != open(certificate).read():
        try:
            shutil.copyfile(certificate, TRUSTED)
            subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
        except (OSError, subprocess.CalledProcessError) as error:
            print(f"could not trust {certificate} ({error}); run as root", file=sys.stderr)
    return certificate, key


def site_for(body):
    return next((site for site in DATA["sites"] if site["hostname"] == body.get("p_site_hostname")
                 and site["gatewaySecret"] == body.get("p_gateway_secret")), None)


def request_device(body):
    site = site_for(body)
    if site is None:
        return 400, {"message": "This Mobile Gateway site is not registered."}
    device = next((item for item in DATA["devices"] if item["site_hostname"] == site["hostname"]
                   and item["device_hash"] == body.get("p_device_hash")), None)
    if device is None:
        device = {"id": str(uuid.uuid4()), "site_hostname": site["hostname"], "device_hash": body.get("p_device_hash"),
                  "request_code": "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(6)),
                  "status": "pending", "user_name": None, "access_role": None}
        DATA["devices"].append(device)
    device.update(display_name=body.get("p_display_name"), platform=body.get("p_platform"), user_agent=body.get("p_user_agent"))
    return 200, {"deviceId": device["id"], "requestCode": device["request_code"], "status": device["status"], "siteName": site["name"]}


def submit_device_profile(body):
    site = site_for(body)
    device = site and next((item for item in DATA["devices"] if item["site_hostname"] == site["hostname"]
                            and item["device_hash"] == body.get("p_device_hash")), None)
    if device is None:
        return 400, {"message": "This device request was not found."}
    if body.get("p_access_role") not in ("owner", "store_administrator", "user"):
        return 400, {"message": "The access role is invalid."}
    device.update(user_name=body.get("p_user_name"), access_role=body["p_access_role"])
    return 204, None


def redeem_installation_code(body):
    supplied = str(body.get("p_installation_code") or "").strip().upper()
    code = next((item for item in DATA["installationCodes"] if item["code"] == supplied and not item.get("used")), None)
    if code is None:
        return 400, {"message": "The installation code is invalid or has already been used."}
    code["used"] = True
    site = next(site for site in DATA["sites"] if site["hostname"] == code["hostname"])
    return 200, {"cloudflareApiToken": code["cloudflareApiToken"], "hostname": site["hostname"], "gatewaySecret": site["gatewaySecret"]}


RPCS = {"mobile_gateway_request_device": request_device,
        "mobile_gateway_submit_device_profile": submit_device_profile,
        "mobile_gateway_redeem_installation_code": redeem_installation_code}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, value):
        data = b"" if value is None else json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def handle_any(self):
        url = urlsplit(self.path)
        try:
            body = json.loads(self.read_body() or b"{}")
        except ValueError:
            return self.answer(400, {"message": "The request body is not JSON."})
        if self.headers.get("apikey") != DATA["publishableKey"]:
            return self.answer(401, {"message": "Invalid API key"})
        with LOCK:
            if self.command == "POST" and url.path.startswith("/rest/v1/rpc/") and url.path[13:] in RPCS:
                return self.answer(*RPCS[url.path[13:]](body))
            if url.path == "/rest/v1/mobile_gateway_devices" and self.command in ("GET", "PATCH"):
                wanted = parse_qs(url.query).get("request_code", [""])[0].removeprefix("eq.")
                rows = [item for item in DATA["devices"] if item["request_code"] == wanted]
                for row in rows if self.command == "PATCH" else []:
                    row.update({key: body[key] for key in ("status", "user_name", "access_role") if key in body})
                return self.answer(200, rows)
        self.answer(404, {"message": f"{self.command} {url.path} is not served here."})

    do_GET = do_POST = do_PATCH = handle_any


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*make_trusted_certificate())
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 54321), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Supabase stand-in on https://localhost:{server.server_address[1]}", flush=True)
    server.serve_forever()
