# STAND-IN (stub) module of stubs/server/atlas_stub.py: the ATLAS management API at
# https://management-api.example/api/atlas-management - the MASTER MERK/TYPE catalog the shop keeps in
# MANAJEMEN SERVIS (LocalMerkTypeCatalog / KatalogHostinger pull it).
# GET /master_merk_type?limit=<n>[&jenis=<j>] -> {"ok": true, "items": [{jenis, merk, type, ram, rom, source}]}.
# Access: Bearer token of the ATLAS account stand-in (ams_api.py), or X-Atlas-Upload-Key equal to this
# process's ATLAS_UPLOAD_SECRET. The catalog starts from master_merk_type.json beside this file; what the
# owner adds in MANAJEMEN SERVIS: POST /api/atlas-management/stub/master_merk_type {"items": [...]}.
import json, os
from ams_api import AMS

HOSTS = ["management-api.example"]

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "master_merk_type.json")) as f:
    CATALOG = json.load(f)


def handle(method, path, query, body, headers):
    if not path.startswith("/api/atlas-management/"):
        return 404, {"ok": False, "error": "Tidak ada: " + path}
    path = path[len("/api/atlas-management"):]
    if path == "/stub/master_merk_type" and method == "POST":
        CATALOG.extend({k: str(it.get(k) or "") for k in ("jenis", "merk", "type", "ram", "rom", "source")}
                       for it in body.get("items") or [])
        return 200, {"ok": True, "count": len(CATALOG)}
    bearer = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
    secret = os.environ.get("ATLAS_UPLOAD_SECRET") or ""
    if bearer not in AMS.tokens and not (secret and headers.get("X-Atlas-Upload-Key") == secret):
        return 401, {"ok": False, "error": "Tidak diizinkan — login akun AMS dulu."}
    if path == "/master_merk_type" and method == "GET":
        jenis = query.get("jenis", [""])[0].strip().lower()
        limit = max(1, min(5000, int(query.get("limit", ["5000"])[0] or 5000)))
        items = [it for it in CATALOG if not jenis or it["jenis"].lower() == jenis][:limit]
        return 200, {"ok": True, "items": items}
    return 404, {"ok": False, "error": "Tidak ada: " + path}
