# STAND-IN (stub) module of stubs/server/atlas_stub.py: the two AI chat services UsbAiAnalyzer calls with the
# shop's own API keys - GLM (https://open.bigmodel.cn/api/paas/v4/chat/completions, Bearer key) and Gemini
# (https://generativelanguage.googleapis.com/v1beta/models/<model>:generateContent, x-goog-api-key or ?key=).
# No language model here: the answer is computed from the prompt it is sent -
#   "NET: <name>"        -> KEPANJANGAN/PENJELASAN lines built from the name's tokens (small glossary below);
#   "V: .. A: .." lines  -> charging status from the measured voltage/current (and the sample list);
#   "SPEK CHARGING: <merk> <type>" -> a ```json object with the phone's charging spec from the small table SPEK
#                           below (what the model "knows"); {"found": false} for a phone not in it;
#   anything else        -> a short echo of the question.
# A request without a key is refused like the real services do (GLM 401, Gemini 403), and so is a model name
# that is not one of theirs (GLM: not "glm-..." -> 400 code 1211; Gemini: not "gemini-..." -> 404).
import json
import re

HOSTS = ["open.bigmodel.cn", "generativelanguage.googleapis.com"]

KATA = {
    "ACCEL": "Accelerometer", "ALS": "Ambient Light Sensor", "AP": "Application Processor", "BAT": "Battery",
    "CAM": "Camera", "CLK": "Clock", "CSI": "Camera Serial Interface", "DSI": "Display Serial Interface",
    "DET": "Detect", "EN": "Enable", "GPIO": "General Purpose Input/Output", "I2C": "Inter-Integrated Circuit",
    "INT": "Interrupt", "IRQ": "Interrupt Request", "LCD": "Liquid Crystal Display", "MDM": "Modem",
    "MIPI": "Mobile Industry Processor Interface", "N": "aktif rendah", "PMIC": "Power Management IC",
    "PWR": "Power", "RST": "Reset", "RESET": "Reset", "SCL": "Serial Clock", "SDA": "Serial Data",
    "SPI": "Serial Peripheral Interface", "TX": "Transmit", "RX": "Receive", "UART": "UART", "USB": "USB",
    "VBUS": "USB Bus Voltage", "VDD": "Supply Voltage", "VPH": "Phone Power (rel sistem)", "PWR_ON": "Power On",
}


# Charging spec per phone (merk + type, lower case): SoC, battery, standard and fast charge (W @ V), technology.
SPEK = {
    "samsung galaxy a52": ("Snapdragon 720G", 4500, 10, 5, 25, 9, "Super Fast Charging (USB-PD PPS)"),
    "xiaomi redmi note 10": ("Snapdragon 678", 5000, 10, 5, 33, 11, "Quick Charge 3+ 33W"),
    "oppo a5s": ("Helio P35", 4230, 10, 5, 0, 0, "5V 2A (tanpa fast charging)"),
    "apple iphone 11": ("A13 Bionic", 3110, 5, 5, 18, 9, "USB-PD 18W"),
    "vivo y12": ("Helio P22", 5000, 10, 5, 0, 0, "5V 2A (tanpa fast charging)"),
    "infinix hot 10": ("Helio G70", 5200, 10, 5, 18, 9, "18W fast charge (QC)"),
}


def spec_answer(phone):
    key = " ".join(phone.lower().split())
    if key not in SPEK:
        return '```json\n{"found": false, "catatan": "tipe tidak dikenal"}\n```'
    soc, mah, sw, sv, fw, fv, tech = SPEK[key]
    obj = {"found": True, "soc": soc, "battery_mah": mah, "standard_w": sw, "standard_v": sv,
           "fast_w": fw, "fast_v": fv, "charging_tech": tech, "catatan": "spek pabrikan"}
    return "```json\n" + json.dumps(obj, ensure_ascii=False) + "\n```"


def net_answer(net):
    tokens = [t for t in re.split(r"[_\s]+", net.upper()) if t]
    parts, known = [], 0
    for t in tokens:
        base = re.sub(r"\d+$", "", t)
        if t in KATA:
            parts.append(KATA[t]); known += 1
        elif base in KATA:
            parts.append(KATA[base] + " " + t[len(base):]); known += 1
        else:
            parts.append(t)
    if not known:
        return (f"KEPANJANGAN: (tidak diketahui)\n"
                f"PENJELASAN: Token {', '.join(tokens)} tidak dikenal; bandingkan nilai dioda {net} dengan board sejenis.")
    return (f"KEPANJANGAN: **{' '.join(parts)}**\n"
            f"PENJELASAN: Jalur {net} ({known} dari {len(tokens)} token dikenal). Ukur mode dioda probe merah ke GND, "
            f"bandingkan dengan board normal tipe sama.")


def charging_answer(prompt, v, a):
    p = v * a
    samples = [float(x) for x in re.findall(r"-?\d+\.\d+", (re.search(r"Sampel arus \(A\):(.*)", prompt) or [None, ""])[1])]
    swing = (max(samples) - min(samples)) if samples else 0.0
    if v < 4.0:
        status = f"Tegangan VBUS {v:.2f} V terlalu rendah: charger/kabel bermasalah atau VBUS tertarik beban."
    elif a < 0.02:
        status = f"Tidak mengisi: arus {a:.3f} A (≈0). Curigai konektor, jalur VBUS putus, atau IC charger mati."
    elif a < 0.3:
        status = f"Mengisi lemah: {a:.3f} A / {p:.2f} W."
    elif a > 3.5:
        status = f"Arus sangat tinggi {a:.3f} A: curigai short di jalur VBUS/VPH."
    else:
        status = f"Pengisian normal: {a:.3f} A, {p:.2f} W."
    lines = ["## Status pengisian", "- " + status]
    if samples:
        lines.append(f"- Riwayat {len(samples)} sampel, ayunan arus {swing:.3f} A"
                     + (" (naik-turun: boot loop / proteksi)." if swing > 0.3 else " (stabil)."))
    lines += ["## Langkah berikutnya", "- Ukur VBUS di konektor dan di input IC charger (mode VDC).",
              "- Cek dioda jalur VBUS dan VPH ke GND, bandingkan dengan board normal."]
    return "\n".join(lines)


def compose(prompt):
    m = re.search(r"^NET:\s*(\S+)", prompt, re.M)
    if m:
        return net_answer(m.group(1))
    m = re.search(r"^SPEK CHARGING:\s*(.+)$", prompt, re.M)
    if m:
        return spec_answer(m.group(1))
    v = re.search(r"^V:\s*(-?[\d.]+)", prompt, re.M)
    a = re.search(r"^A:\s*(-?[\d.]+)", prompt, re.M)
    if v and a:
        return charging_answer(prompt, float(v.group(1)), float(a.group(1)))
    words = re.findall(r"\w+", prompt)
    return f"Pertanyaan diterima ({len(words)} kata): {' '.join(words[:12])}"


def handle(method, path, query, body, headers):
    if method != "POST":
        return 404, {"error": {"message": "Tidak ada: " + path}}
    if path == "/api/paas/v4/chat/completions":
        auth = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
        if not auth:
            return 401, {"error": {"code": "1000", "message": "Authentication parameter not received"}}
        if not str(body.get("model") or "").startswith("glm-"):
            return 400, {"error": {"code": "1211", "message": "Unknown Model, please check the model code."}}
        users = [m.get("content") or "" for m in body.get("messages") or [] if m.get("role") == "user"]
        return 200, {"model": body.get("model"), "choices": [
            {"index": 0, "finish_reason": "stop", "message": {"role": "assistant", "content": compose(users[-1] if users else "")}}]}
    m = re.fullmatch(r"/v1beta/models/([^/:]+):generateContent", path)
    if m:
        key = (headers.get("x-goog-api-key") or (query.get("key") or [""])[0]).strip()
        if not key:
            return 403, {"error": {"code": 403, "message": "Method doesn't allow unregistered callers.", "status": "PERMISSION_DENIED"}}
        if not m.group(1).startswith("gemini-"):
            return 404, {"error": {"code": 404, "message": f"models/{m.group(1)} is not found for API version v1beta",
                                   "status": "NOT_FOUND"}}
        text = "".join(p.get("text") or "" for c in body.get("contents") or [] for p in c.get("parts") or [])
        return 200, {"modelVersion": m.group(1), "candidates": [
            {"finishReason": "STOP", "content": {"role": "model", "parts": [{"text": compose(text)}]}}]}
    return 404, {"error": {"message": "Tidak ada: " + path}}
