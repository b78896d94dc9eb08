# STAND-IN (stub) module of stubs/server/atlas_stub.py: Google Cloud Firestore REST v1 at
# https://firestore.googleapis.com/v1/projects/<id>/databases/(default)/documents, for the calls the program
# makes (BoardNormalSync, collection ams_board_normal): createDocument
# (POST .../documents/<collection>?documentId=<id>; an existing id -> 409 ALREADY_EXISTS) and runQuery
# (POST .../documents:runQuery with structuredQuery from + fieldFilter EQUAL). Documents are kept in memory,
# answers have Firestore's JSON shape. The bearer token must be an ID token issued by ams_api.py (AMS login).
# An admin approving entries elsewhere is not part of the program; a test seeds such documents with the same
# createDocument call.
import re, secrets, string
from datetime import datetime, timezone
from urllib.parse import unquote

import ams_api

HOSTS = ["firestore.googleapis.com"]
DOCS = {}  # nama lengkap "projects/<p>/databases/<d>/documents/<koleksi>/<id>" -> Document
ROOT = re.compile(r"^/v1/(projects/[^/]+/databases/[^/]+/documents)(.*)$")


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def error(code, status, message):
    return code, {"error": {"code": code, "message": message, "status": status}}


def create(root, collection, query, body):
    doc_id = query.get("documentId", [""])[0] or "".join(secrets.choice(string.ascii_letters + string.digits) for _ in range(20))
    name = f"{root}/{collection}/{doc_id}"
    if name in DOCS:
        return error(409, "ALREADY_EXISTS", "Document already exists: " + name)
    t = now()
    DOCS[name] = {"name": name, "fields": body.get("fields") or {}, "createTime": t, "updateTime": t}
    return 200, DOCS[name]


def run_query(parent, body):
    q = body.get("structuredQuery")
    if not isinstance(q, dict) or not q.get("from"):
        return error(400, "INVALID_ARGUMENT", "structuredQuery.from is required")
    flt = (q.get("where") or {}).get("fieldFilter")
    if q.get("where") and (not flt or flt.get("op") != "EQUAL"):
        return error(400, "INVALID_ARGUMENT", "filter not supported by the stand-in (only fieldFilter EQUAL)")
    prefixes = [f"{parent}/{f['collectionId']}/" for f in q["from"]]
    t, out = now(), []
    for name in sorted(DOCS):
        doc = DOCS[name]
        if not any(name.startswith(p) and "/" not in name[len(p):] for p in prefixes):
            continue
        if flt and doc["fields"].get(flt["field"]["fieldPath"]) != flt["value"]:
            continue
        out.append({"document": doc, "readTime": t})
    return 200, out or [{"readTime": t}]


def handle(method, path, query, body, headers):
    m = ROOT.match(unquote(path))
    if not m:
        return error(404, "NOT_FOUND", "Tidak ada: " + path)
    bearer = (headers.get("Authorization") or "").removeprefix("Bearer ").strip()
    if bearer not in ams_api.AMS.tokens:
        return error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access "
                     "token, login cookie or other valid authentication credential.")
    root, rest = m.groups()
    if method == "POST" and rest == ":runQuery":
        return run_query(root, body)
    parts = rest.strip("/").split("/")
    if method == "POST" and rest.startswith("/") and ":" not in rest and len(parts) % 2 == 1:
        return create(root, rest.strip("/"), query, body)
    return error(404, "NOT_FOUND", "Tidak ada: " + path)
