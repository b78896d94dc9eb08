# STAND-IN (stub) module of stubs/server/atlas_stub.py: the ATLAS account / AMS backend at
# https://ams-api.example/api/ams (ATLAS account, AMS account, OTP activation, device keys/registry,
# provisioning, store binding, running text). State in memory. The licence endpoint ALWAYS refuses.
# Mail the real server would send (verification link, OTP code) goes to an outbox readable at
# GET https://ams-api.example/api/ams/stub/outbox?email=..; "clicking" the link: GET /api/ams/stub/verify?email=..
# What other programs do (owner binds the install in MANAJEMEN SERVIS, admin sets the running text):
# POST /api/ams/stub/binding {installId, kodeKonter, status, boundUntilUtc}, POST /api/ams/stub/announcement {text},
# POST /api/ams/stub/update {version, mandatory, url, notes} (release of a new program version).
import secrets, time

HOSTS = ["ams-api.example"]


class AmsApi:
    """ATLAS account + AMS backend, state in memory."""
    def __init__(self):
        self.users, self.tokens, self.refresh, self.outbox = {}, {}, {}, {}
        self.otps, self.activations, self.devices, self.bindings = {}, {}, {}, {}
        self.announcement = ""
        self.update = {"version": "0.0.0", "mandatory": False, "url": "", "notes": ""}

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
        if path == "/stub/update":        # admin ATLAS merilis versi program
            self.update = {**self.update, **body}
            return 200, {}
        if path == "/update":
            return 200, self.update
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


def handle(method, path, query, body, headers):
    if not path.startswith("/api/ams/"):
        return 404, {"error": "Tidak ada: " + path}
    bearer = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
    return AMS.handle(method, path[len("/api/ams"):], query, body, bearer)
