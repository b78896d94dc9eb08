# STAND-IN (stub) module of stubs/server/atlas_stub.py: the internal team-chat API at
# https://team-chat.example/api/internal-chat (AmsChatForm) and https://chat-api.example/api/internal-chat
# (the main window's ticker) - one API under two host names, one message store.
# POST /send {store, email, name, role, to, toLabel, text, waDraft, custPhone} stores a message;
# GET /messages?store=&email=&role=&after=<seq> returns the store's messages after <seq> that the reader may see
# (to "all", to the reader's role, or sent by the reader). A Bearer token of the ATLAS account stand-in
# (ams_api.py) is required. State in memory.
import datetime
from ams_api import AMS

HOSTS = ["team-chat.example", "chat-api.example"]

MESSAGES = []   # semua store; seq naik per proses


def handle(method, path, query, body, headers):
    if not path.startswith("/api/internal-chat/"):
        return 404, {"error": "Tidak ada: " + path}
    email = AMS.tokens.get((headers.get("Authorization") or "").removeprefix("Bearer ").strip())
    if not email:
        return 401, {"error": "Token tidak sah — login ulang."}
    path = path[len("/api/internal-chat"):]
    if path == "/send" and method == "POST":
        store, text = (body.get("store") or "").strip(), (body.get("text") or "").strip()
        if not store or not text:
            return 400, {"error": "store dan text wajib diisi."}
        m = {"seq": len(MESSAGES) + 1, "store": store, "email": email,
             "from_name": body.get("name") or email, "from_role": body.get("role") or "technician",
             "to": body.get("to") or "all", "to_label": body.get("toLabel") or "",
             "text": text, "wa_draft": bool(body.get("waDraft")), "cust_phone": body.get("custPhone") or "",
             "wa_sent": False, "wa_sent_by": "",
             "ts": datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds")}
        MESSAGES.append(m)
        return 200, {"ok": True, "seq": m["seq"]}
    if path == "/messages" and method == "GET":
        arg = lambda k: query.get(k, [""])[0]
        store, role = arg("store"), arg("role")
        after = int(arg("after") or 0)
        out = [{k: v for k, v in m.items() if k not in ("store", "email", "cust_phone")}
               for m in MESSAGES
               if m["store"] == store and m["seq"] > after
               and (m["to"] in ("all", role) or m["email"] == email)]
        return 200, {"messages": out}
    return 404, {"error": "Tidak ada: " + path}
