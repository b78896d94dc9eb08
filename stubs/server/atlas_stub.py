#!/usr/bin/env python3
# STAND-IN (stub): the ATLAS cloud services the program calls over HTTPS (placeholder hosts such as
# https://ams-api.example). It is an HTTPS proxy on 127.0.0.1: the program reaches it unchanged through
# `https_proxy=http://127.0.0.1:<port>`; its own CA (made here with openssl) is trusted by Mono via
# `cert-sync --user`. It never forwards anything to the real network: hosts it does not serve are refused.
# The served hosts come from the modules beside this file (ams_api.py: ams-api.example, whose licence
# endpoint ALWAYS refuses: no licence token can come from here).
import argparse, http.server, importlib, json, os, shutil, socketserver, ssl, subprocess, sys, threading
from urllib.parse import urlparse, parse_qs

LOCK = threading.Lock()
# Each module beside this file serves some hosts: HOSTS = [...], handle(method, path, query, body, headers)
# -> (status, JSON-able object or bytes). Adding a served host = adding a module here.
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
MODULES = [importlib.import_module(f[:-3]) for f in sorted(os.listdir(sys.path[0]))
           if f.endswith(".py") and f != os.path.basename(__file__)]
HANDLERS = {h: m.handle for m in MODULES for h in m.HOSTS}
HOSTS = list(HANDLERS)


class Inner(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        data = obj if isinstance(obj, bytes) else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/octet-stream" if isinstance(obj, bytes) else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        host = self.headers.get("Host", "").split(":")[0]
        url = urlparse(self.path)
        raw = b""
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while (n := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                raw += self.rfile.read(n)
                self.rfile.readline()
            self.rfile.readline()
        elif n := int(self.headers.get("Content-Length") or 0):
            raw = self.rfile.read(n)
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            return self.reply(400, {"error": "JSON tidak valid"})
        handler = HANDLERS.get(host)
        if handler is None:
            return self.reply(404, {"error": "tidak dilayani stub: " + host + url.path})
        with LOCK:
            return self.reply(*handler(self.command, url.path, parse_qs(url.query), body, self.headers))

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = route

    def log_message(self, fmt, *args):
        print("REQ " + fmt % args, flush=True)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if host not in HANDLERS:
            self.send_error(403, "host tidak dilayani stub")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            Inner(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass
        self.close_connection = True

    def log_message(self, fmt, *args):
        pass


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def make_certs(state):
    os.makedirs(state, exist_ok=True)
    ca, key = os.path.join(state, "ca.pem"), os.path.join(state, "ca.key")
    run = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True)
    if not os.path.exists(ca):
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", ca, "-days", "3650",
            "-subj", "/CN=IXDATO stub CA", "-addext", "basicConstraints=critical,CA:TRUE",
            "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    leaf, lkey, csr, ext = (os.path.join(state, n) for n in ("leaf.pem", "leaf.key", "leaf.csr", "leaf.ext"))
    with open(ext, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
    run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", lkey, "-out", csr, "-subj", "/CN=" + HOSTS[0])
    run("x509", "-req", "-in", csr, "-CA", ca, "-CAkey", key, "-CAcreateserial", "-out", leaf, "-days", "825", "-extfile", ext)
    if shutil.which("cert-sync"):
        subprocess.run(["cert-sync", "--user", ca], capture_output=True)
    return ca, leaf, lkey


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--state", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), ".state"))
    a = ap.parse_args()
    ca, leaf, lkey = make_certs(a.state)
    srv = Server(("127.0.0.1", a.port), Proxy)
    srv.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    srv.tls.load_cert_chain(leaf, lkey)
    print(f"STUB https_proxy=http://127.0.0.1:{srv.server_address[1]} CA={ca}", flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
