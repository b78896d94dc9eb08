# STAND-IN (stub) module of stubs/server/atlas_stub.py: the AI assistant at
# https://ai-service.example/api/ai-assistant (AiAssistantService). No language model here: POST /ask answers
# from what it is sent - a count of the local data (dataCache: hasil_ukur, board_normal, servis_lokal), the
# active nota/device, and the records whose fields contain words of the question.
# A Bearer token of the ATLAS account stand-in (ams_api.py) is required.
import re
from ams_api import AMS

HOSTS = ["ai-service.example"]

FIELDS = {  # (label, fields shown) per kind of record
    "servis_lokal": ("Nota", ["noNota", "noKasus", "jenis", "merk", "type", "kerusakan", "status", "kondisi"]),
    "board_normal": ("Board normal", ["model", "boardRev", "net", "titikUkur", "mode", "nilaiTampil", "status"]),
    "hasil_ukur": ("Hasil ukur", ["notaId", "sesiMerk", "sesiTipe", "namaTitik", "nilaiTeks", "unit", "fungsi"]),
}


def answer(req):
    question = (req.get("question") or "").strip()
    if not question:
        return 400, {"error": "Pertanyaan kosong."}
    data = req.get("dataCache") or {}
    rows = {k: [r for r in (data.get(k) or []) if isinstance(r, dict)] for k in FIELDS}
    verified = sum(1 for r in rows["board_normal"] if r.get("status") == "Terverifikasi")
    lines = [f"Data diterima: {len(rows['hasil_ukur'])} hasil ukur, {len(rows['board_normal'])} board normal "
             f"({verified} terverifikasi), {len(rows['servis_lokal'])} nota servis."]
    dev = req.get("currentDevice") or {}
    device = " ".join(str(dev.get(k) or "") for k in ("jenis", "merk", "type")).strip()
    if req.get("currentNota") or device:
        lines.append(f"Konteks: nota {req.get('currentNota') or '-'}, device {device or '-'}"
                     + (f" ({dev['kondisi']})" if dev.get("kondisi") else "") + ".")
    words = {w for w in re.findall(r"\w+", question.lower()) if len(w) >= 3}
    found = 0
    for kind, (label, keys) in FIELDS.items():
        for r in rows[kind]:
            text = " ".join(str(r.get(k) or "") for k in keys)
            if words & set(re.findall(r"\w+", text.lower())):
                found += 1
                lines.append(f"- {label}: " + " · ".join(str(r[k]) for k in keys if r.get(k) not in (None, "")))
    if not found:
        lines.append("Tidak ada data lokal yang cocok dengan pertanyaan: " + question)
    return 200, {"answer": "\n".join(lines)}


def handle(method, path, query, body, headers):
    if AMS.tokens.get((headers.get("Authorization") or "").removeprefix("Bearer ").strip()) is None:
        return 401, {"error": "Token tidak sah — login ulang."}
    if path == "/api/ai-assistant/ask" and method == "POST":
        return answer(body)
    return 404, {"error": "Tidak ada: " + path}
