#!/usr/bin/env python3
# STAND-IN (stub): the ATLAS cloud services the program calls over HTTPS (placeholder hosts such as
# https://ams-api.example). It is an HTTPS proxy on 127.0.0.1: the program reaches it unchanged through
# `https_proxy=http://127.0.0.1:<port>`; its own CA (made here with openssl) is trusted by Mono via
# `cert-sync --user`. It never forwards anything to the real network: hosts it does not serve are refused.
# Served now: ams-api.example (ATLAS account, AMS account, OTP activation, device keys/registry, provisioning).
# The licence endpoint ALWAYS refuses: no licence token can come from here.
# Mail the real server would send (verification link, OTP code) goes to an outbox readable at
# GET https://ams-api.example/api/ams/stub/outbox?email=..; "clicking" the link: GET /api/ams/stub/verify?email=..
# What other programs do (owner binds the install in MANAJEMEN SERVIS, admin sets the running text):
# POST /api/ams/stub/binding {installId, kodeKonter, status, boundUntilUtc}, POST /api/ams/stub/announcement {text}.
import argparse, http.server, json, os, secrets, shutil, socketserver, ssl, subprocess, sys, threading, time
from urllib.parse import urlparse, parse_qs

HOSTS = ["ams-api.example"]
LOCK = threading.Lock()


class AmsApi:
    """ATLAS account + AMS backend, state in memory."""
    def __init__(self):
        self.users, self.tokens, self.refresh, self.outbox = {}, {}, {}, {}
        self.otps, self.activations, self.devices, self.bindings = {}, {}, {}, {}
        self.announcement = ""

    def mail(self, email, **msg):
        self.outbox[email.lower()] = msg
        print(f"MAIL {email}: {msg}", flush=True)

    def session(self, u):
        tok, ref = "tok-" + secrets.token_hex(16), "ref-" + secrets.token_hex(16)
        self.tokens[tok] = u["email"]
        self.refresh[ref] = u["email"]
        return 200, {"email": u["email"], "uid": u["uid"], "idToken": tok, "refreshToken": ref,
                     "expiresIn": 3600, "emailVerified": u["verified"]}

    def handle(self, method, path, q, body, bearer):
        err = lambda code, text: (code, {"error": text})
        email = self.tokens.get(bearer or "")
        u = self.users.get(email) if email else None
        if path == "/auth/signup":
            e = (body.get("email") or "").strip().lower()
            if "@" not in e or len(body.get("password") or "") < 6:
                return err(400, "Email tidak valid atau password kurang dari 6 karakter.")
            if e in self.users:
                return err(400, "Email sudah terdaftar — pakai LOGIN.")
            self.users[e] = {"email": e, "uid": secrets.token_hex(8), "password": body["password"], "verified": False, "ams": None}
            self.mail(e, subject="Verifikasi email akun ATLAS", link=f"/api/ams/stub/verify?email={e}")
            return self.session(self.users[e])
        if path == "/auth/login":
            cand = self.users.get((body.get("email") or "").strip().lower())
            if not cand or cand["password"] != body.get("password"):
                return err(400, "Email atau password salah.")
            return self.session(cand)
        if path == "/auth/refresh":
            e = self.refresh.pop(body.get("refreshToken") or "", None)
            return self.session(self.users[e]) if e else err(401, "Sesi berakhir — login ulang.")
        if path == "/otp/request":
            e = (body.get("email") or "").strip().lower()
            acct = self.users.get(e)
            if not acct or acct["ams"] != "active":
                return err(403, "Email ini belum punya akun AMS aktif.")
            code = f"{secrets.randbelow(10**6):06d}"
            self.otps[(e, body.get("installId"))] = (code, time.time() + 600)
            self.mail(e, subject="Kode aktivasi AMS", code=code)
            return 200, {"message": f"Kode 6 angka dikirim ke {e[0]}***{e[e.index('@'):]}"}
        if path == "/otp/verify":
            key = ((body.get("email") or "").strip().lower(), body.get("installId"))
            code, until = self.otps.get(key, ("", 0))
            if not code or body.get("code") != code or time.time() > until:
                return err(400, "Kode OTP salah atau kedaluwarsa.")
            del self.otps[key]
            self.activations[key[1]] = key[0]
            return 200, {}
        if path == "/stub/verify" and q.get("email", [""])[0] in self.users:
            self.users[q["email"][0]]["verified"] = True
            return 200, {"verified": True}
        if path == "/stub/binding":      # owner mendaftarkan Install ID di MANAJEMEN SERVIS
            self.bindings[body.get("installId")] = body
            return 200, {}
        if path == "/stub/announcement":  # admin ATLAS mengisi running text
            self.announcement = body.get("text") or ""
            return 200, {}
        if path == "/stub/outbox":
            return (200, self.outbox[q["email"][0].lower()]) if q.get("email", [""])[0].lower() in self.outbox else err(404, "Tidak ada email.")
        if u is None:
            return err(401, "Token tidak sah — login ulang.")
        if path == "/auth/me":
            return 200, {"email": u["email"], "uid": u["uid"], "emailVerified": u["verified"]}
        if path == "/auth/send-verification":
            self.mail(u["email"], subject="Verifikasi email akun ATLAS", link=f"/api/ams/stub/verify?email={u['email']}")
            return 200, {}
        if path == "/account":
            return 200, {"exists": u["ams"] is not None, "status": u["ams"]}
        if path == "/account/activate":
            if not u["verified"]:
                return err(403, "Verifikasi email dulu.")
            u["ams"] = u["ams"] or "active"
            return 200, {}
        if path == "/license":
            return err(403, "Lisensi ditolak: server lisensi pengganti tidak menerbitkan token.")
        if path == "/provision":
            inst = body.get("installId")
            if self.activations.get(inst) != u["email"]:
                return err(403, "Install ini belum aktivasi OTP untuk akun ini — ulangi aktivasi.")
            dev = "ATL-" + secrets.token_hex(4).upper()
            self.devices[dev] = {"email": u["email"], "status": "active",
                                 "deviceSecret": secrets.token_hex(16), "sigSecret": secrets.token_hex(16)}
            d = self.devices[dev]
            return 200, {"deviceId": dev, "deviceSecret": d["deviceSecret"], "sigSecret": d["sigSecret"]}
        dev = self.devices.get(q.get("deviceId", [""])[0])
        if path == "/devices/registry":
            return (200, {"email": dev["email"], "status": dev["status"]}) if dev else err(404, "Alat tidak terdaftar.")
        if path == "/devices/key":
            if not dev or dev["email"] != u["email"]:
                return err(404, "Alat bukan milik akun ini.")
            return 200, {"sigSecret": dev["sigSecret"], "deviceSecret": dev["deviceSecret"]}
        if path == "/binding":
            b = self.bindings.get(q.get("installId", [""])[0])
            return (200, b) if b else err(404, "Belum terikat ke store.")
        if path == "/announcement":
            return 200, {"text": self.announcement}
        if path == "/firmware":
            return err(404, "Firmware belum tersedia di server pengganti.")
        return err(404, "Tidak ada: " + path)


AMS = AmsApi()


class Inner(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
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
        bearer = (self.headers.get("Authorization") or "").removeprefix("Bearer ").strip()
        if host == "ams-api.example" and url.path.startswith("/api/ams/"):
            with LOCK:
                return self.reply(*AMS.handle(self.command, url.path[len("/api/ams"):], parse_qs(url.query), body, bearer))
        self.reply(404, {"error": "tidak dilayani stub: " + host + url.path})

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = route

    def log_message(self, fmt, *args):
        print("REQ " + fmt % args, flush=True)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if host not in HOSTS and not any(host.endswith(h.lstrip("*")) for h in HOSTS if h.startswith("*")):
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
