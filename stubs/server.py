#!/usr/bin/env python3
"""Stand-in for the site's GPU-test API and its test page, which can't be had here.

Serves only what the agent's ApiClient calls, with state kept in memory, bound to 127.0.0.1:
  /api/gpu-test/<op>  and  /index.php?route=extension/module/renmebex_gputest/api&op=<op>
and the test page's side: POST /test/new, GET /test/<session_id>, POST /test/<session_id>/end.
Start: python3 stubs/server.py --port 8787, then RENLEFEN_SERVER=http://127.0.0.1:8787/.
"""
import argparse, datetime, json, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ALPHABET = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"
ROUTE = "extension/module/renmebex_gputest/api"
agents = {}      # agent_id -> {secret, installation_id, os, version}
sessions = {}    # session_id -> session
tokens = {}      # session_token -> session_id
lock = threading.Lock()
opts = None


class Fail(Exception):
    def __init__(self, status, error, message):
        super().__init__(message)
        self.status, self.error, self.message = status, error, message


def code(n):
    return "".join(secrets.choice(ALPHABET) for _ in range(n))


def version(v):
    try:
        return tuple(int(x) for x in str(v).split("."))
    except ValueError:
        return (0,)


def check_agent(b):
    a = agents.get(b.get("agent_id"))
    if a is None or a["secret"] != b.get("agent_secret"):
        raise Fail(401, "bad_credentials", "Agent kimliği bu sunucuda kayıtlı değil.")
    if version(b.get("agent_version")) < version(opts.min_version):
        raise Fail(426, "agent_outdated", "RenleFen sürümü çok eski; lütfen güncelleyin.")
    a["version"] = b.get("agent_version")
    return a


def session_of(token):
    sid = tokens.get(token)
    if sid is None:
        raise Fail(401, "bad_token", "Oturum jetonu geçersiz.")
    return sessions[sid]


def agent_op(op, b, token):
    if op == "agent/config":
        return {"agent_latest": opts.latest, "ingest_interval_ms": opts.interval}
    if op == "agent/register":
        if not b.get("installation_id"):
            raise Fail(400, "bad_request", "Kurulum kimliği eksik.")
        aid = "GPG-%s-%s" % (code(5), code(4))
        agents[aid] = {"secret": secrets.token_hex(32), "installation_id": b["installation_id"],
                       "os": b.get("os"), "version": b.get("agent_version")}
        return {"agent_id": aid, "agent_secret": agents[aid]["secret"]}
    if op == "agent/hello":
        check_agent(b)
        return {"update_available": version(b.get("agent_version")) < version(opts.latest),
                "agent_latest": opts.latest}
    if op == "agent/pair":
        check_agent(b)
        if b.get("pairing_code"):
            s = next((s for s in sessions.values() if s["pairing_code"] == b["pairing_code"]), None)
        else:
            s = sessions.get(b.get("session_id"))
            if s is not None and s["link_token"] != b.get("link_token"):
                s = None
        if s is None:
            raise Fail(404, "session_not_found", "Test oturumu bulunamadı. Kodu ya da bağlantıyı kontrol edin.")
        if s["token"] or s["ended"]:
            raise Fail(409, "link_ended", "Bu test oturumu zaten bağlanmış ya da bitmiş.")
        s.update(token=secrets.token_hex(32), agent_id=b["agent_id"], gpu_name=b.get("gpu_name"),
                 gpu_info=b.get("gpu_info"), demo=bool(b.get("demo")))
        tokens[s["token"]] = s["session_id"]
        return {"session_token": s["token"], "session_id": s["session_id"], "ingest_interval_ms": opts.interval}
    if op == "agent/ingest":
        s = session_of(token)
        if s["ended"]:
            raise Fail(410, "session_closed", "Test oturumu kapandı.")
        samples = b.get("samples") or []
        for x in samples:
            s["samples"].append(x)
            print("%s %s" % (s["session_id"], json.dumps(x, sort_keys=True)), flush=True)
        return {"accepted": len(samples)}
    if op == "agent/end":
        s = session_of(token)
        s["ended"] = s["ended"] or b.get("reason") or "agent_end"
        return {}
    raise Fail(404, "unknown_op", "Bilinmeyen işlem.")


def test_op(method, parts):
    if method == "POST" and parts == ["new"]:
        sid = "SES-%s-%s" % (datetime.date.today().strftime("%Y%m%d"), code(6))
        s = {"session_id": sid, "pairing_code": "GPG-%06d" % secrets.randbelow(10 ** 6),
             "link_token": secrets.token_urlsafe(32), "token": None, "ended": None,
             "gpu_name": None, "gpu_info": None, "demo": False, "samples": []}
        sessions[sid] = s
        return {"session_id": sid, "pairing_code": s["pairing_code"], "link_token": s["link_token"],
                "link": "renlefen://pair?s=%s&t=%s" % (sid, s["link_token"])}
    s = sessions.get(parts[0]) if parts else None
    if s is None:
        raise Fail(404, "session_not_found", "Test oturumu bulunamadı.")
    if method == "GET" and len(parts) == 1:
        return {k: s[k] for k in ("session_id", "gpu_name", "gpu_info", "demo", "samples", "ended")} | {
            "count": len(s["samples"])}
    if method == "POST" and parts[1:] == ["end"]:
        s["ended"] = s["ended"] or "test_ended"
        return {}
    raise Fail(404, "not_found", "Bulunamadı.")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def handle_any(self, method):
        url = urlsplit(self.path)
        try:
            n = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(n) or b"{}") if n else {}
            bearer = re.sub(r"^Bearer\s+", "", self.headers.get("Authorization") or "")
            q = parse_qs(url.query)
            with lock:
                if url.path.startswith("/api/gpu-test/"):
                    out = agent_op(url.path[len("/api/gpu-test/"):], body, bearer)
                elif url.path == "/index.php" and q.get("route") == [ROUTE]:
                    out = agent_op((q.get("op") or [""])[0], body, bearer)
                elif url.path.startswith("/test/"):
                    out = test_op(method, url.path[len("/test/"):].strip("/").split("/"))
                else:
                    raise Fail(404, "not_found", "Bulunamadı.")
            self.reply(200, dict(out, ok=True))
        except Fail as f:
            self.reply(f.status, {"ok": False, "error": f.error, "message": f.message})
        except (ValueError, AttributeError):
            self.reply(400, {"ok": False, "error": "bad_request", "message": "İstek okunamadı."})

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))


if __name__ == "__main__":
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8787)
    p.add_argument("--min-version", default="0.0.0")
    p.add_argument("--latest", default="0.1.0")
    p.add_argument("--interval", type=int, default=1000)
    opts = p.parse_args()
    ThreadingHTTPServer(("127.0.0.1", opts.port), Handler).serve_forever()
