#!/usr/bin/env python3
# Pengganti alat ukur ATLAS (ESP32-C3, firmware WiFi) untuk test dan coba-jalan: alatnya perangkat keras.
# Mengirim pengumuman UDP (gerbang lisensi, port 8890) dan menjawab perintah baris lewat TCP (port 8090).
# Hanya loopback: --host harus 127.x.x.x, pengumuman tidak pernah di-broadcast.
import argparse, hashlib, hmac, ipaddress, socket, socketserver, sys, threading, time

ap = argparse.ArgumentParser(description="Pengganti alat ATLAS (loopback saja)")
ap.add_argument("--id", default="ATL-TEST01")
ap.add_argument("--sig", required=True, help="SIG secret alat (kunci HMAC)")
ap.add_argument("--install", default="", help="Install ID terikat (kosong = belum terikat)")
ap.add_argument("--port", type=int, default=8090)
ap.add_argument("--announce-port", type=int, default=8890)
ap.add_argument("--host", default="127.0.0.1")
ap.add_argument("--fw", default="2.2.0")
ap.add_argument("--name", default="ATLAS TEST")
args = ap.parse_args()
if not ipaddress.IPv4Address(args.host).is_loopback:
    sys.exit("atlas_device.py: hanya loopback (127.0.0.1) yang diizinkan")

state = {"install": args.install}
lock = threading.Lock()


def hmac16(secret, msg):
    """Sama dengan DeviceCrypto.Hmac16: 16 hex huruf besar pertama HMAC-SHA256."""
    return hmac.new(secret.encode(), msg.encode(), hashlib.sha256).hexdigest().upper()[:16]


def reply(line):
    words = line.split()
    kv = dict(w.split("=", 1) for w in words if "=" in w)
    cmd = " ".join(w for w in words if "=" not in w).lower()
    with lock:
        bound = state["install"]
        if cmd == "scope challenge":
            nonce = kv.get("nonce", "")
            sig = hmac16(args.sig, f"chal|{nonce}|{args.id}|{bound}")
            return f"CHAL device={args.id} install={bound or '(kosong)'} sig={sig}"
        if cmd == "scope bind":
            inst = kv.get("install", "")
            if not inst:
                return "SERR bind: install kosong"
            if bound not in ("", inst):
                return "SERR bind: terikat ke install lain, perlu scope unbind key=<kode>"
            state["install"] = inst
            return f"BIND_OK device={args.id} install={inst}"
        if cmd == "scope bindstatus":
            return f"BIND device={args.id} install={bound or '(kosong)'} fw={args.fw}"
        if cmd == "status":
            return f"STATUS mode=STA ip={args.host} ssid=TOKO fw={args.fw} rssi=-50"
    return f"SERR perintah tidak dikenal: {line}"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            line = raw.decode("utf-8", "replace").strip()
            if line:
                self.wfile.write((reply(line) + "\n").encode())


def announce():
    name = args.name.replace(" ", "_")  # nilai k=v tanpa spasi
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        while True:
            with lock:
                bound = state["install"]
            sig = hmac16(args.sig, f"{args.id}|{bound}")
            msg = f"ANNOUNCE device={args.id} port={args.port} install={bound} sig={sig} name={name} fw={args.fw}"
            s.sendto(msg.encode(), (args.host, args.announce_port))
            time.sleep(1)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
server = socketserver.ThreadingTCPServer((args.host, args.port), Handler)
threading.Thread(target=announce, daemon=True).start()
server.serve_forever()
