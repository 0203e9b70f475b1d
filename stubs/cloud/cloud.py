# Stand-in for the maker's cloud (e-mail access, reports, backups, transfers), which can't be had.
# Runs on 127.0.0.1 only: python3 stubs/cloud/cloud.py [--port N] [--data DIR]
# (port also from RENROVO_CLOUD_PORT, default 8765; 0 picks a free one). Point the program at it
# with RENROVO_CLOUD_URL=http://127.0.0.1:N/.
# Routes come from every routes_*.py beside this file: ROUTES = {"prefix/path": handler}, with
# handler(state, body, headers) -> (status, reply). body is the JSON posted (or the query of a GET),
# headers have lower-case names. state is one dict shared by all routes, kept in <data>/state.json
# and written after each request; requests run one at a time under LOCK.
# mail() writes each e-mail it would send to <data>/outbox.txt, where a user or a test reads codes.
import argparse, base64, glob, hashlib, hmac, importlib, json, os, secrets, sys, tempfile, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

sys.modules.setdefault("cloud", sys.modules[__name__])  # routes import this module as "cloud"
sys.dont_write_bytecode = True  # no __pycache__ left in the repository
LOCK = threading.RLock()
STATE = {}
DATA = None
ROUTES = {"health": lambda state, body, headers: (200, {"Message": "ok"})}


def mail(state, to, subject, text):
    """Keeps the e-mail in state["outbox"] and appends it to <data>/outbox.txt."""
    entry = {"To": to, "Subject": subject, "Text": text, "Time": time.strftime("%Y-%m-%d %H:%M:%S")}
    state.setdefault("outbox", []).append(entry)
    with open(os.path.join(DATA, "outbox.txt"), "a", encoding="utf-8") as f:
        f.write("=== %(Time)s\nPara: %(To)s\nAsunto: %(Subject)s\n\n%(Text)s\n\n" % entry)


def issue_code(bucket, kind, fields, ttl=15 * 60):
    """Stores a request with a random 6-digit code (only its hash) in bucket; returns (id, code)."""
    rid, code = uuid.uuid4().hex, "%06d" % secrets.randbelow(10 ** 6)
    bucket[rid] = dict(fields, Kind=kind, CodeHash=_hash(rid, code), Expires=int(time.time()) + ttl, Tries=0)
    return rid, code


def take_code(bucket, body, kind):
    """Spends the request body["RequestId"] if body["Code"] matches: (request, None) or (None, (status, reply)).
    A spent, expired or unknown request is refused; five wrong codes spend it."""
    rid = str(body.get("RequestId") or "")
    r = bucket.get(rid)
    if not r or r["Kind"] != kind or r.get("Spent") or r["Expires"] < time.time():
        return None, (400, {"Message": "La autorización ya se usó o venció. Pide un correo nuevo."})
    if not hmac.compare_digest(r["CodeHash"], _hash(rid, body.get("Code"))):
        r["Tries"] += 1
        r["Spent"] = r["Tries"] >= 5
        return None, (400, {"Message": "El código no es correcto."})
    r["Spent"] = True
    return r, None


def _hash(rid, code):
    return hashlib.sha256((rid + ":" + str(code or "").strip()).encode()).hexdigest()


def rsa_verify(modulus, exponent, data, signature):
    """RSA PKCS#1 v1.5 SHA-256 check; modulus, exponent and signature in base64, data in bytes."""
    try:
        n, e = (int.from_bytes(base64.b64decode(x), "big") for x in (modulus, exponent))
        s, k = int.from_bytes(base64.b64decode(signature), "big"), (n.bit_length() + 7) // 8
        info = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(data).digest()
        return s < n and hmac.compare_digest(pow(s, e, n).to_bytes(k, "big"), b"\0\1" + b"\xff" * (k - 3 - len(info)) + b"\0" + info)
    except Exception:
        return False


def _save():
    path = os.path.join(DATA, "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(STATE, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self._run(dict(parse_qsl(urlsplit(self.path).query)))

    def do_POST(self):
        try:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            body = json.loads(raw.decode("utf-8") or "{}")
        except ValueError:
            return self._reply(400, {"Message": "JSON no válido."})
        self._run(body if isinstance(body, dict) else {})

    def _run(self, body):
        handler = ROUTES.get(urlsplit(self.path).path.strip("/"))
        if handler is None:
            return self._reply(404, {"Message": "Ruta desconocida en la nube de prueba."})
        with LOCK:
            try:
                status, reply = handler(STATE, body, {k.lower(): v for k, v in self.headers.items()})
            except Exception as e:
                status, reply = 500, {"Message": "Error de la nube de prueba: %s" % e}
            _save()
        self._reply(status, reply)

    def _reply(self, status, reply):
        data = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")  # a restarted stand-in leaves no stale pooled connection
        self.end_headers()
        self.wfile.write(data)


def main():
    global DATA, STATE
    p = argparse.ArgumentParser(description="Nube de prueba de RenroVo (solo 127.0.0.1).")
    p.add_argument("--port", type=int, default=int(os.environ.get("RENROVO_CLOUD_PORT") or 8765))
    p.add_argument("--data")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    port = server.server_address[1]
    DATA = os.path.abspath(a.data or os.path.join(tempfile.gettempdir(), "renrovo-cloud-%d" % port))
    os.makedirs(DATA, exist_ok=True)
    if os.path.exists(os.path.join(DATA, "state.json")):
        with open(os.path.join(DATA, "state.json"), encoding="utf-8") as f:
            STATE = json.load(f)
    folder = os.path.dirname(os.path.abspath(__file__))
    sys.path.insert(0, folder)
    for path in sorted(glob.glob(os.path.join(folder, "routes_*.py"))):
        ROUTES.update(importlib.import_module(os.path.basename(path)[:-3]).ROUTES)
    print("RenroVo cloud stand-in on http://127.0.0.1:%d/ data %s" % (port, DATA), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
