# STAND-IN (stub) module of stubs/server/atlas_stub.py: the shared SERVICE DATABASE at https://service.example that
# the Datasheet / Schematic tabs read (DatasheetSchematicTab):
#   GET /api/teknisi/media/datasheet?status=<s>  (Bearer = ID token issued by ams_api.py)
#       -> {"ok": true, "items": [{id, kind, category, groupKey, title, url, notes, status}]}, filtered by status;
#   GET /files/<name> -> the item's file, from service_files/ beside this file (public, as the tab downloads it).
# The catalog starts from service_catalog.json beside this file; what the shop adds in MANAJEMEN SERVIS (another
# program): POST /api/teknisi/media/datasheet/stub {"items": [...]}.
import json, os
from ams_api import AMS

HOSTS = ["service.example"]
HERE = os.path.dirname(os.path.abspath(__file__))
FILES = os.path.join(HERE, "service_files")
FIELDS = ("id", "kind", "category", "groupKey", "title", "url", "notes", "status")

with open(os.path.join(HERE, "service_catalog.json")) as f:
    CATALOG = json.load(f)["items"]


def handle(method, path, query, body, headers):
    if path.startswith("/files/") and method == "GET":
        name = os.path.basename(path[len("/files/"):])
        full = os.path.join(FILES, name)
        if not name or not os.path.isfile(full):
            return 404, {"ok": False, "error": "File tidak ada: " + name}
        with open(full, "rb") as f:
            return 200, f.read()
    if path == "/api/teknisi/media/datasheet/stub" and method == "POST":
        for it in body.get("items") or []:
            item = {k: str(it.get(k) or "") for k in FIELDS}
            item["id"] = item["id"] or "item-%d" % (len(CATALOG) + 1)
            item["status"] = item["status"] or "catalog"
            CATALOG.append(item)
        return 200, {"ok": True, "count": len(CATALOG)}
    bearer = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
    if bearer not in AMS.tokens:
        return 401, {"ok": False, "error": "Tidak diizinkan — login akun AMS dulu."}
    if path == "/api/teknisi/media/datasheet" and method == "GET":
        status = query.get("status", [""])[0]
        return 200, {"ok": True, "items": [it for it in CATALOG if not status or it["status"] == status]}
    return 404, {"ok": False, "error": "Tidak ada: " + path}
