#!/usr/bin/env python3
# Pengganti alat ukur ATLAS (ESP32-C3, firmware WiFi) untuk test dan coba-jalan: alatnya perangkat keras.
# Mengirim pengumuman UDP (gerbang lisensi, port 8890) dan menjawab perintah baris lewat TCP (port 8090).
# Hanya loopback: --host harus 127.x.x.x, pengumuman tidak pernah di-broadcast.
# Juga: osiloskop (`scope capture sr= n=` -> `SCOPE sr= n= bits=12 vref=3.3 att= data=<base64 uint16 LE>`, sinyal
# PWM yang dihitung dari --scope-hz/--scope-duty/--scope-volt) dan bridge multimeter SANWA CD800a (--meter: tiap
# --meter-ms ms satu baris `METER <28 hex>` = frame FS9721_LP3 dari bacaan yang diatur). Pengatur (bukan perintah
# PC): `meter set text=0.452 fn=DIODE [prefix=k|m|M|u|n] [auto=1] [hold=0] [rel=0] [batt=0]`, `meter off`,
# `scope signal hz= duty= volt=` - dipakai test/operator untuk mengganti bacaan yang dikirim.
# Kabel USB (--serial PATH): perintah yang sama lewat pty; PATH menjadi tautan ke pty itu (mis. /dev/ttyUSB9 ->
# PATH agar SerialPort.GetPortNames melihatnya). Mono butuh stubs/serial/libptyshim.so (LD_PRELOAD) untuk membuka pty.
# Di sana juga: `scope provision device= dsec= sig=` -> PROV_OK (alat --unprovisioned; pengumuman memakai id itu),
# `wifi scan` -> SCAN list= (jaringan --wifi), `wifi sta ssid= pass=` -> WIFI ssid=. Mulai: join ke --wifi pertama.
# `status` -> mode=STA ip= ssid= sta_err= rssi=: join gagal tetap mode STA dengan ip=0.0.0.0 dan sta_err=NO_SSID|AUTH_FAIL.
import argparse, base64, hashlib, hmac, ipaddress, math, os, socket, socketserver, struct, sys, threading, time

ap = argparse.ArgumentParser(description="Pengganti alat ATLAS (loopback saja)")
ap.add_argument("--id", default="ATL-TEST01")
ap.add_argument("--sig", required=True, help="SIG secret alat (kunci HMAC)")
ap.add_argument("--install", default="", help="Install ID terikat (kosong = belum terikat)")
ap.add_argument("--port", type=int, default=8090)
ap.add_argument("--announce-port", type=int, default=8890, help="0 = tanpa pengumuman UDP")
ap.add_argument("--host", default="127.0.0.1")
ap.add_argument("--fw", default="2.2.0")
ap.add_argument("--name", default="ATLAS TEST")
ap.add_argument("--meter", default="", help='bacaan awal multimeter, mis. "text=1.234 fn=VDC" (kosong = bridge meter mati)')
ap.add_argument("--meter-ms", type=int, default=300)
ap.add_argument("--scope-hz", type=float, default=1000.0)
ap.add_argument("--scope-duty", type=float, default=25.0)
ap.add_argument("--scope-volt", type=float, default=12.0, help="tegangan puncak sinyal di probe (V)")
ap.add_argument("--scope-att", type=float, default=10.0, help="faktor atenuasi probe (3,3 V ADC x att = skala penuh)")
ap.add_argument("--serial", default="", help="jalur tautan ke pty kabel USB (kosong = tanpa USB)")
ap.add_argument("--unprovisioned", action="store_true", help="firmware generik tanpa identitas")
ap.add_argument("--wifi", action="append", default=[], help="jaringan terlihat NAMA:PASSWORD:RSSI (boleh berulang)")
args = ap.parse_args()
if not ipaddress.IPv4Address(args.host).is_loopback:
    sys.exit("atlas_device.py: hanya loopback (127.0.0.1) yang diizinkan")

nets = {n: (pw, int(r)) for n, pw, r in (w.rsplit(":", 2) for w in args.wifi or ["TOKO:toko1234:-48"])}
state = {"install": args.install, "meter": None, "id": None if args.unprovisioned else args.id, "sig": args.sig,
         "ssid": next(iter(nets)), "sta_err": "-",
         "scope": {"hz": args.scope_hz, "duty": args.scope_duty, "volt": args.scope_volt}}
lock = threading.Lock()
clients = set()  # koneksi TCP yang menerima aliran METER

# ---- FS9721_LP3 (SANWA CD800a): 14 byte, nibble atas = posisi 1..14, nibble bawah = data ----
SEG = {"0": 0x7D, "1": 0x05, "2": 0x5B, "3": 0x1F, "4": 0x27, "5": 0x3E, "6": 0x7E, "7": 0x15, "8": 0x7F,
       "9": 0x3F, " ": 0x00, "L": 0x68, "-": 0x02}
FN = {  # fungsi -> (byte0 AC/DC, byte12 A/V/Hz, byte11 F/Ohm, byte9 dioda, byte10 %, byte13 C)
    "VDC": (0x4, 0x4, 0, 0, 0, 0), "VAC": (0x8, 0x4, 0, 0, 0, 0), "ADC": (0x4, 0x8, 0, 0, 0, 0),
    "AAC": (0x8, 0x8, 0, 0, 0, 0), "OHM": (0, 0, 0x4, 0, 0, 0), "DIODE": (0x4, 0x4, 0, 0x1, 0, 0),
    "FREQ": (0, 0x2, 0, 0, 0, 0), "DUTY": (0, 0, 0, 0, 0x4, 0), "CAP": (0, 0, 0x8, 0, 0, 0), "TEMP": (0, 0, 0, 0, 0, 0x2)}
PREFIX = {"u": (9, 0x8), "n": (9, 0x4), "k": (9, 0x2), "m": (10, 0x8), "M": (10, 0x2)}


def meter_frame(kv):
    """Susun frame dari text= (mis. -1.234, 0.L), fn=, prefix=, auto/hold/rel/batt=0|1."""
    text, fn = kv.get("text", "0.000"), kv.get("fn", "VDC").upper()
    if fn not in FN:
        raise ValueError("fn tidak dikenal: " + fn)
    neg = text.startswith("-")
    digits, dots = [], []
    for ch in text.lstrip("-").upper():
        if ch == ".":
            dots.append(len(digits))
        elif ch in SEG:
            digits.append(ch)
        else:
            raise ValueError("karakter tidak bisa ditampilkan: " + ch)
    if len(digits) > 4:
        raise ValueError("maksimal 4 digit")
    pad = 4 - len(digits)
    digits = [" " if "L" in digits else "0"] * pad + digits
    dots = [d + pad for d in dots]
    nib = [0] * 14
    ac_dc, b12, b11, b9, b10, b13 = FN[fn]
    nib[0] = ac_dc | (0x2 if kv.get("auto", "1") == "1" else 0)
    for d in range(4):
        code = SEG[digits[d]]
        lo = (code >> 4) & 0x7
        if (d == 0 and neg) or (d > 0 and d in dots):
            lo |= 0x8
        nib[1 + 2 * d], nib[2 + 2 * d] = lo, code & 0xF
    nib[9], nib[10], nib[11], nib[12], nib[13] = b9, b10, b11, b12, b13
    nib[11] |= (0x2 if kv.get("rel") == "1" else 0) | (0x1 if kv.get("hold") == "1" else 0)
    nib[12] |= 0x1 if kv.get("batt") == "1" else 0
    if kv.get("prefix"):
        i, bit = PREFIX[kv["prefix"]]
        nib[i] |= bit
    return "".join(f"{(i + 1) << 4 | n:02X}" for i, n in enumerate(nib))


def scope_capture(sr, n):
    """PWM dengan tepi RC (tau = 2% periode) di probe, dikuantisasi ADC 12 bit 3,3 V lewat atenuasi --scope-att."""
    sig = state["scope"]
    period, high = 1.0 / sig["hz"], sig["duty"] / 100.0
    tau, full = period * 0.02, 3.3 * args.scope_att
    out = bytearray()
    for i in range(n):
        t = (i / sr) % period
        if t < high * period:
            v = sig["volt"] * (1 - math.exp(-t / tau))
        else:
            v = sig["volt"] * math.exp(-(t - high * period) / tau)
        out += struct.pack("<H", max(0, min(4095, round(v / full * 4095))))
    return (f"SCOPE sr={sr} n={n} bits=12 vref=3.3 att={args.scope_att:g} "
            f"data={base64.b64encode(bytes(out)).decode()}")


def hmac16(secret, msg):
    """Sama dengan DeviceCrypto.Hmac16: 16 hex huruf besar pertama HMAC-SHA256."""
    return hmac.new(secret.encode(), msg.encode(), hashlib.sha256).hexdigest().upper()[:16]


def reply(line):
    words = line.split()
    kv = dict(w.split("=", 1) for w in words if "=" in w)
    cmd = " ".join(w for w in words if "=" not in w).lower()
    with lock:
        bound, dev = state["install"], state["id"]
        if cmd == "scope provision":
            if dev:
                return "SERR provision: alat sudah beridentitas"
            state["id"], state["sig"] = kv.get("device", ""), kv.get("sig", "")
            return f"PROV_OK device={state['id']}"
        if dev is None and cmd.startswith("scope"):
            return f"BIND UNPROVISIONED fw={args.fw}" if cmd == "scope bindstatus" else "SERR alat belum beridentitas"
        if cmd == "scope challenge":
            nonce = kv.get("nonce", "")
            sig = hmac16(state["sig"], f"chal|{nonce}|{dev}|{bound}")
            return f"CHAL device={dev} install={bound or '(kosong)'} sig={sig}"
        if cmd == "scope bind":
            inst = kv.get("install", "")
            if not inst:
                return "SERR bind: install kosong"
            if bound not in ("", inst):
                return "SERR bind: terikat ke install lain, perlu scope unbind key=<kode>"
            state["install"] = inst
            return f"BIND_OK device={dev} install={inst}"
        if cmd == "scope bindstatus":
            return f"BIND device={dev} install={bound or '(kosong)'} fw={args.fw}"
        if cmd == "status":
            ip = args.host if state["sta_err"] == "-" else "0.0.0.0"
            rssi = nets.get(state["ssid"], ("", 0))[1]
            return f"STATUS mode=STA ip={ip} ssid={state['ssid']} fw={args.fw} sta_err={state['sta_err']} rssi={rssi}"
        if cmd == "wifi scan":
            return f"SCAN n={len(nets)} list=" + ";".join(f"{r},{(1, 6, 11)[i % 3]},02:00:00:00:00:{i + 1:02X},{n.encode().hex().upper()}"
                                                         for i, (n, (_, r)) in enumerate(nets.items()))
        if cmd == "wifi sta":
            state["ssid"] = kv.get("ssid", "")
            net = nets.get(state["ssid"])
            state["sta_err"] = "NO_SSID" if net is None else "-" if kv.get("pass", "") == net[0] else "AUTH_FAIL"
            return f"WIFI ssid={state['ssid']}"
        if cmd == "scope capture":
            try:
                sr, n = int(kv.get("sr", "0")), int(kv.get("n", "0"))
            except ValueError:
                return "SERR capture: sr/n bukan angka"
            if not (1000 <= sr <= 1_000_000 and 16 <= n <= 65536):
                return "SERR capture: sr 1000..1000000, n 16..65536"
            return scope_capture(sr, n)
        if cmd == "scope signal":
            try:
                state["scope"].update({k: float(v) for k, v in kv.items() if k in ("hz", "duty", "volt")})
            except ValueError:
                return "SERR signal: nilai bukan angka"
            return "SIGNAL_OK " + " ".join(f"{k}={v:g}" for k, v in state["scope"].items())
        if cmd == "meter set":
            try:
                state["meter"] = meter_frame(kv)
            except (ValueError, KeyError) as e:
                return f"SERR meter: {e}"
            return "METER_OK hex=" + state["meter"]
        if cmd == "meter off":
            state["meter"] = None
            return "METER_OK off"
    return f"SERR perintah tidak dikenal: {line}"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        with lock:
            clients.add(self)
        try:
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").strip()
                if line:
                    self.send(reply(line))
        finally:
            with lock:
                clients.discard(self)

    def send(self, text):
        with self.server.write_lock:
            self.wfile.write((text + "\n").encode())


def meter_stream():
    """Bridge meter: kirim bacaan yang diatur ke semua koneksi, seperti ESP32 meneruskan frame DMM."""
    while True:
        time.sleep(args.meter_ms / 1000.0)
        with lock:
            hexs, targets = state["meter"], list(clients)
        if not hexs:
            continue
        for c in targets:
            try:
                c.send("METER " + hexs)
            except OSError:
                pass


def announce():
    name = args.name.replace(" ", "_")  # nilai k=v tanpa spasi
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        while True:
            with lock:
                bound, dev, secret = state["install"], state["id"], state["sig"]
            if dev:  # tanpa identitas tidak ada yang diumumkan
                sig = hmac16(secret, f"{dev}|{bound}")
                msg = f"ANNOUNCE device={dev} port={args.port} install={bound} sig={sig} name={name} fw={args.fw}"
                s.sendto(msg.encode(), (args.host, args.announce_port))
            time.sleep(1)


def serial_loop():
    """Sisi alat dari kabel USB: pty yang slave-nya ditautkan ke --serial."""
    import pty, tty
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.serial):
        os.unlink(args.serial)
    os.symlink(os.ttyname(slave), args.serial)
    buf = b""
    while True:
        buf += os.read(master, 1024)
        while b"\n" in buf:
            raw, buf = buf.split(b"\n", 1)
            line = raw.decode("utf-8", "replace").strip()
            if line:
                os.write(master, (reply(line) + "\n").encode())


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
server = socketserver.ThreadingTCPServer((args.host, args.port), Handler)
server.write_lock = threading.Lock()
if args.meter:
    state["meter"] = meter_frame(dict(w.split("=", 1) for w in args.meter.split() if "=" in w))
if args.announce_port:
    threading.Thread(target=announce, daemon=True).start()
threading.Thread(target=meter_stream, daemon=True).start()
if args.serial:
    threading.Thread(target=serial_loop, daemon=True).start()
    while not os.path.lexists(args.serial):
        time.sleep(0.05)
print(f"DEVICE {args.id} tcp={args.host}:{server.server_address[1]}" + (f" serial={args.serial}" if args.serial else ""), flush=True)
server.serve_forever()
