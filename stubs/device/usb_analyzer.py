#!/usr/bin/env python3
# Pengganti ESP32-C3 "USB analyzer" (charger SUNSHINE + INA219) dan ESP pembaca keluaran PSU M3005D, untuk test
# dan coba-jalan: alatnya perangkat keras. Protokol seperti firmware (satu objek JSON UTF-8 per datagram UDP):
#   ESP -> PC  :8888  {"mode":"charger","voltage":..,"current":..,"power":..,"shunt_mv":..,"dplus":..,"dminus":..,
#                      "protocol":..,"protocol_detail":..,"qc_voltage":<int>,"pd_active":<bool>,"pd_voltage":<int>,
#                      "pd_current_ma":<int>,"wifi_ip":..,"wifi_rssi":<int>}   (~5 Hz)
#                     {"psu_v":..[,"psu_i":..]}                                 (skenario psu / boot)
#                     {"type":"pong","wifi_ip":..,"firmware":..}               (jawaban discover)
#   PC -> ESP  :8889  {"cmd":"discover",...} {"cmd":"set_dpdm","mode":..} {"cmd":"force_5v"} {"cmd":"set_mode",...}
# force_5v menurunkan rel QC ke 5 V (skenario qc12 lalu menarik arus normal). Hanya loopback: data dikirim ke
# 127.255.255.255 (broadcast jaringan loopback, tidak pernah keluar mesin; sampai ke semua pendengar :8888 yang
# berbagi port dengan SO_REUSEADDR), perintah didengar di 127.0.0.1:8889.
# Mulai: python3 stubs/device/usb_analyzer.py --scenario normal   (lalu MULAI di USB ANALYZER, mode UDP)
# Skenario: normal, fast, fake, qc12, mati-stabil, mati-pulsa, mati-turun, psu, boot.
import argparse, ipaddress, json, math, random, socket, sys, threading, time

ap = argparse.ArgumentParser(description="Pengganti ESP32-C3 USB analyzer / telemetri M3005D (loopback saja)")
ap.add_argument("--scenario", default="normal",
                choices=["normal", "fast", "fake", "qc12", "mati-stabil", "mati-pulsa", "mati-turun", "psu", "boot"])
ap.add_argument("--to", default="127.255.255.255", help="tujuan data (harus 127.x.x.x)")
ap.add_argument("--port", type=int, default=8888, help="port data PC")
ap.add_argument("--cmd-port", type=int, default=8889, help="port perintah ESP (0 = tidak mendengar)")
ap.add_argument("--rate", type=float, default=5.0, help="paket per detik")
ap.add_argument("--wifi-ip", default="127.0.0.1", help="wifi_ip yang dilaporkan (alamat perintah PC)")
ap.add_argument("--firmware", default="1.4.2")
ap.add_argument("--psu-v", type=float, default=19.0)
ap.add_argument("--psu-i", default="1.35", help='arus PSU (A) atau "none" = ESP tidak mengirim psu_i')
ap.add_argument("--idle", type=float, default=0.05, help="boot: arus idle (A)")
ap.add_argument("--burst", type=float, default=0.8, help="boot: arus burst (A)")
args = ap.parse_args()
if not ipaddress.IPv4Address(args.to).is_loopback:
    sys.exit("usb_analyzer.py: hanya tujuan loopback (127.x.x.x) yang diizinkan")

state = {"forced5v": False, "dpdm": "", "mode": "charger", "t0": time.time()}
lock = threading.Lock()
out = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
out.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)


def send(obj, dest=None):
    out.sendto(json.dumps(obj).encode("utf-8"), (dest or args.to, args.port))


def charger_line(t):
    """Satu baris pengukuran charger sesuai skenario pada detik ke-t."""
    noise = random.uniform(-0.01, 0.01)
    p = {"dplus": 0.0, "dminus": 0.0, "protocol": "Standard", "protocol_detail": "", "qc_voltage": 0}
    sc = args.scenario
    with lock:
        forced = state["forced5v"]
    if sc == "qc12" and not forced:
        v, i = 12.0, 0.0
        p.update(dplus=0.6, dminus=1.2, protocol="QC2.0", protocol_detail="D+0.6/D-1.2", qc_voltage=12)
    elif sc == "fast":
        v, i = 9.05, 2.0 + noise
        p.update(dplus=0.6, dminus=0.6, protocol="QC2.0", protocol_detail="D+0.6/D-0.6", qc_voltage=9)
    elif sc == "fake":
        v, i = 5.1, 0.01
    elif sc == "mati-stabil":
        v, i = 5.0, 0.15 + noise / 5
    elif sc == "mati-pulsa":
        v, i = 5.0, 0.35 if int(t) % 2 == 0 else 0.05
    elif sc == "mati-turun":
        v, i = 5.0, max(0.05, 0.5 - 0.045 * t)
    else:  # normal, dan qc12 sesudah force_5v
        v, i = 5.1, 0.8 + noise
    i = max(0.0, i)
    p.update({"mode": "charger", "voltage": round(v, 3), "current": round(i, 4), "power": round(v * i, 3),
              "shunt_mv": round(i * 10.0, 2), "pd_active": False, "pd_voltage": 0, "pd_current_ma": 0,
              "wifi_ip": args.wifi_ip, "wifi_rssi": -58})
    return p


def psu_line(t):
    """Telemetri M3005D: psu_v (+ psu_i); boot = idle dengan burst 1 detik tiap 4 detik."""
    if args.scenario == "boot":
        i = args.burst if int(t) % 4 == 1 else args.idle
        return {"psu_v": round(args.psu_v, 2), "psu_i": round(i, 3)}
    line = {"psu_v": round(args.psu_v + random.uniform(-0.02, 0.02), 2)}
    if args.psu_i.lower() != "none":
        line["psu_i"] = round(float(args.psu_i), 3)
    return line


def commands():
    cmd = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    cmd.bind(("127.0.0.1", args.cmd_port))
    while True:
        data, (ip, _) = cmd.recvfrom(2048)
        try:
            c = json.loads(data.decode("utf-8"))
        except ValueError:
            continue
        name = c.get("cmd")
        print("CMD " + json.dumps(c), flush=True)
        if name == "discover":
            send({"type": "pong", "wifi_ip": args.wifi_ip, "firmware": args.firmware}, ip)
        elif name == "force_5v":
            with lock:
                state["forced5v"] = True
        elif name == "set_dpdm":
            with lock:
                state["dpdm"] = c.get("mode", "")
        elif name == "set_mode":
            with lock:
                state["mode"] = c.get("mode", "")


if args.cmd_port:
    threading.Thread(target=commands, daemon=True).start()
print(f"USBANALYZER ready scenario={args.scenario} to={args.to}:{args.port} cmd=127.0.0.1:{args.cmd_port}", flush=True)
period = 1.0 / max(0.1, args.rate)
while True:
    t = time.time() - state["t0"]
    send(psu_line(t) if args.scenario in ("psu", "boot") else charger_line(t))
    time.sleep(period)
