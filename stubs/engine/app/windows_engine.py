"""Stand-in for the norvolix accounting engine (app/windows_engine.py of the installer).

It is a plain replacement that lets the desktop window run here: standard library only, working on
its own data under the window's data folder (LocalApplicationData/MobileAccounting; under Mono
$XDG_DATA_HOME or ~/.local/share). It speaks the protocol that src/Windows/AccountingWindow.cs reads:
one JSON object on stdout per command, exit 0 on success, {"status":"error","message":...} and a
non-zero exit on failure.

File layouts (all under DATA/engine/):
  accounts.json          {"selected": id or null, "accounts": [{"id", "name", "independent"}]}
  accounts/ID.sqlite3    an account's ledger: tables account(id, name) and entries(id, at, text, amount)
  backups/NAME.sqlite3   a backup: a copy of a ledger file
  backups/NAME.bmbak     an encrypted backup: b"BMATBACKUP\\x01\\x00", 16 bytes salt, 32 bytes tag,
                         then the ledger file XOR a keystream. Keys: PBKDF2-HMAC-SHA256(password, salt,
                         200000, 64 bytes): the first 32 make the keystream (block i = SHA256(key || i as
                         8 bytes big-endian)), the last 32 the tag (HMAC-SHA256 over the ciphertext).
  capability             the hex capability handed to the page for --independent-cutover (one use)
An enrollment file (--account-join) is SQLite with one table enrollment(id, name) holding one row: a
lowercase uuid4 id and the account's name.
"""
import datetime, hashlib, hmac, http.server, json, os, re, secrets, shutil, sqlite3, sys, threading, urllib.parse, uuid

ADDRESS, PORT = "127.0.0.1", 4317
HEADER = b"BMATBACKUP\x01\x00"
WEB = os.path.join(os.path.dirname(os.path.abspath(__file__)), "web")
ID = re.compile(r"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\Z")


class Failure(Exception):
    pass


def default_data():
    base = os.environ.get("LOCALAPPDATA") or os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
    return os.path.join(base, "MobileAccounting")


class Store:
    def __init__(self, data):
        self.root = os.path.join(data, "engine")
        for folder in ("accounts", "backups"):
            os.makedirs(os.path.join(self.root, folder), exist_ok=True)

    def path(self, *parts):
        return os.path.join(self.root, *parts)

    def index(self):
        try:
            with open(self.path("accounts.json"), encoding="utf-8") as f:
                return json.load(f)
        except FileNotFoundError:
            return {"selected": None, "accounts": []}

    def save(self, index):
        temporary = self.path("accounts.json.tmp")
        with open(temporary, "w", encoding="utf-8") as f:
            json.dump(index, f, ensure_ascii=False)
        os.replace(temporary, self.path("accounts.json"))

    def ledger(self, account_id):
        return self.path("accounts", account_id + ".sqlite3")

    def selected(self):
        index = self.index()
        return next((a for a in index["accounts"] if a["id"] == index["selected"]), None)

    def add(self, name, source=None, account_id=None):
        account_id = account_id or str(uuid.uuid4())
        target = self.ledger(account_id)
        if source:
            shutil.copyfile(source, target)
        with sqlite3.connect(target) as db:
            db.execute("CREATE TABLE IF NOT EXISTS account(id TEXT, name TEXT)")
            db.execute("CREATE TABLE IF NOT EXISTS entries(id INTEGER PRIMARY KEY, at TEXT, text TEXT, amount INTEGER)")
            db.execute("DELETE FROM account")
            db.execute("INSERT INTO account VALUES(?, ?)", (account_id, name))
        db.close()
        index = self.index()
        index["accounts"].append({"id": account_id, "name": name, "independent": False})
        index["selected"] = index["selected"] or account_id
        self.save(index)
        return account_id

    def backup(self, password=None):
        account = self.selected()
        if account is None:
            return None
        stamp = datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f")
        name = "%s-%s.%s" % (re.sub(r"[^\w-]+", "-", account["name"]).strip("-") or "account", stamp, "bmbak" if password else "sqlite3")
        target = self.path("backups", name)
        source = sqlite3.connect(self.ledger(account["id"]))
        copy = sqlite3.connect(target + ".part")
        source.backup(copy)
        copy.close()
        source.close()
        if password:
            with open(target + ".part", "rb") as f:
                plain = f.read()
            with open(target + ".part", "wb") as f:
                f.write(encrypt(plain, password))
        os.replace(target + ".part", target)
        return target


def keys(password, salt):
    key = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 200000, 64)
    return key[:32], key[32:]


def stream(data, key):
    out = bytearray(len(data))
    for block in range(0, len(data), 32):
        pad = hashlib.sha256(key + (block // 32).to_bytes(8, "big")).digest()
        for i, byte in enumerate(data[block:block + 32]):
            out[block + i] = byte ^ pad[i]
    return bytes(out)


def encrypt(plain, password):
    salt = secrets.token_bytes(16)
    cipher_key, mac_key = keys(password, salt)
    cipher = stream(plain, cipher_key)
    return HEADER + salt + hmac.new(mac_key, cipher, hashlib.sha256).digest() + cipher


def decrypt(data, password):
    salt, tag, cipher = data[12:28], data[28:60], data[60:]
    cipher_key, mac_key = keys(password, salt)
    if len(data) < 60 or not hmac.compare_digest(tag, hmac.new(mac_key, cipher, hashlib.sha256).digest()):
        raise Failure("رمز بکاپ درست نیست یا فایل بکاپ آسیب دیده است.")
    return stream(cipher, cipher_key)


def rows(path, sql):
    with open(path, "rb") as f:
        if f.read(16) != b"SQLite format 3\x00":
            raise Failure("این فایل از نوع مورد انتظار نیست.")
    db = sqlite3.connect("file:%s?mode=ro" % urllib.parse.quote(path), uri=True)
    try:
        return db.execute(sql).fetchall()
    except sqlite3.DatabaseError:
        raise Failure("ساختار این فایل با نوع مورد انتظار جور نیست.")
    finally:
        db.close()


def join(store, path):
    found = rows(path, "SELECT id, name FROM enrollment")
    if len(found) != 1 or not ID.match(str(found[0][0])) or not str(found[0][1]).strip():
        raise Failure("فایل اتصال معتبر نیست.")
    index = store.index()
    if any(a["id"] == found[0][0] for a in index["accounts"]):
        raise Failure("این حساب قبلاً روی این رایانه اضافه شده است.")
    store.add(found[0][1], account_id=found[0][0])
    return {"status": "account-enrolled"}


def restore(store, path, with_password):
    with open(path, "rb") as f:
        data = f.read()
    plain = path
    if data.startswith(HEADER):
        if not with_password:
            raise Failure("این بکاپ رمز دارد.")
        password = json.loads(sys.stdin.readline() or "{}").get("password") or ""
        plain = store.path("restore.part")
        with open(plain, "wb") as f:
            f.write(decrypt(data, password))
    try:
        name = rows(plain, "SELECT name FROM account")
        rows(plain, "SELECT count(*) FROM entries")
        if len(name) != 1:
            raise Failure("بکاپ حساب معتبر نیست.")
        store.add("%s (بازیابی)" % name[0][0], plain)
    finally:
        if plain != path and os.path.exists(plain):
            os.remove(plain)
    return {"status": "backup-restored"}


def verified_backup(store):
    target = store.backup()
    if target is None:
        return {"status": "update-backup-ready", "skipped": True}
    ledger = store.ledger(store.selected()["id"])
    if rows(target, "PRAGMA integrity_check") != [("ok",)] or rows(target, "SELECT * FROM entries") != rows(ledger, "SELECT * FROM entries"):
        raise Failure("بکاپ تأیید نشد.")
    return {"status": "update-backup-ready", "verified": True}


def exit_status(store):
    accounts = store.index()["accounts"]
    ledgers = [os.path.getmtime(store.ledger(a["id"])) for a in accounts if os.path.exists(store.ledger(a["id"]))]
    backups = [os.path.getmtime(store.path("backups", n)) for n in os.listdir(store.path("backups"))]
    if not accounts:
        local = ("none", "هنوز حسابی روی این رایانه نیست.")
    elif backups and max(backups) >= max(ledgers or [0]):
        local = ("ready", "آخرین بکاپ پس از آخرین تغییر ساخته شده است.")
    else:
        local = ("attention", "پس از آخرین تغییر، بکاپی ساخته نشده است.")
    return {"status": "exit-backup-status", "version": 1, "warning": local[0] in ("attention", "unknown"), "accountCount": len(accounts),
            "local": {"state": local[0], "message": local[1]}, "cloud": {"state": "inactive", "message": "آرشیو آنلاین در این نصب فعال نیست."}}


def cutover(store, capability):
    try:
        with open(store.path("capability"), encoding="ascii") as f:
            expected = f.read().strip()
    except FileNotFoundError:
        expected = ""
    account = store.selected()
    if not expected or account is None or not hmac.compare_digest(expected, capability):
        raise Failure("مجوز انتقال معتبر نیست.")
    os.remove(store.path("capability"))
    index = store.index()
    for a in index["accounts"]:
        if a["id"] == account["id"]:
            a["independent"] = True
    store.save(index)
    return {"status": "independent-ready"}


def serve(store):
    capability = secrets.token_hex(32)

    class Page(http.server.BaseHTTPRequestHandler):
        def log_message(self, form, *args):
            sys.stderr.write("%s\n" % (form % args))

        def send(self, code, body, kind="application/json; charset=utf-8", extra=()):
            self.send_response(code)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.send_header("Cache-Control", "no-store")
            for header in extra:
                self.send_header(*header)
            self.end_headers()
            self.wfile.write(body)

        def answer(self, value, code=200):
            self.send(code, json.dumps(value, ensure_ascii=False).encode("utf-8"))

        def state(self):
            index, account = store.index(), store.selected()
            entries = []
            if account:
                db = sqlite3.connect(store.ledger(account["id"]))
                entries = [{"at": r[0], "text": r[1], "amount": r[2]} for r in db.execute("SELECT at, text, amount FROM entries ORDER BY id DESC")]
                db.close()
            backups = sorted(os.listdir(store.path("backups")), reverse=True)
            return {"account": account, "accounts": index["accounts"], "entries": entries, "backups": backups, "capability": capability}

        def do_GET(self):
            path = urllib.parse.urlparse(self.path).path
            if path == "/api/state":
                return self.answer(self.state())
            if path.startswith("/backups/"):
                name = os.path.basename(urllib.parse.unquote(path))
                file = store.path("backups", name)
                if not os.path.isfile(file):
                    return self.send(404, b"not found", "text/plain")
                with open(file, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream", [("Content-Disposition", "attachment; filename*=UTF-8''%s" % urllib.parse.quote(name))])
            name = "index.html" if path == "/" else path.lstrip("/")
            file = os.path.realpath(os.path.join(WEB, name))
            if not file.startswith(os.path.realpath(WEB) + os.sep) or not os.path.isfile(file):
                return self.send(404, b"not found", "text/plain")
            kinds = {".html": "text/html; charset=utf-8", ".js": "text/javascript; charset=utf-8", ".woff2": "font/woff2", ".css": "text/css"}
            with open(file, "rb") as f:
                self.send(200, f.read(), kinds.get(os.path.splitext(file)[1], "application/octet-stream"))

        def do_POST(self):
            path = urllib.parse.urlparse(self.path).path
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            account = store.selected()
            if path == "/api/entries" and account and str(body.get("text", "")).strip():
                db = sqlite3.connect(store.ledger(account["id"]))
                with db:
                    db.execute("INSERT INTO entries(at, text, amount) VALUES(?, ?, ?)", (datetime.datetime.now().isoformat(timespec="seconds"), str(body["text"]), int(body.get("amount") or 0)))
                db.close()
                return self.answer(self.state())
            if path == "/api/backups" and account:
                store.backup(body.get("password") or None)
                return self.answer(self.state())
            self.answer({"status": "error", "message": "درخواست انجام نشد."}, 400)

    try:
        server = http.server.ThreadingHTTPServer((ADDRESS, PORT), Page)
    except OSError:
        sys.stderr.write("ACCOUNTING_PORT_BUSY\n")
        return 1
    with open(store.path("capability"), "w", encoding="ascii") as f:
        f.write(capability)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    account = store.selected()
    url = "http://%s:%d/" % (ADDRESS, PORT) + ("?accountingAccount=" + account["id"] if account else "")
    print(json.dumps({"status": "ready", "url": url}), flush=True)
    sys.stdin.read()
    server.shutdown()
    return 0


def main(args):
    data = args[args.index("--data-dir") + 1] if "--data-dir" in args else default_data()
    store = Store(data)
    try:
        if not args:
            return serve(store)
        command = args[0]
        if command == "--accounts":
            index = store.index()
            result = {"status": "accounts", "accounts": [{"id": a["id"], "name": a["name"]} for a in index["accounts"]], "selected": index["selected"]}
        elif command == "--account-select":
            index = store.index()
            if not any(a["id"] == args[1] for a in index["accounts"]):
                raise Failure("این حساب روی این رایانه نیست.")
            index["selected"] = args[1]
            store.save(index)
            result = {"status": "account-selected", "accountId": args[1]}
        elif command == "--account-join":
            result = join(store, args[1])
        elif command == "--account-restore":
            result = restore(store, args[1], "--backup-password-stdin" in args)
        elif command == "--independent-cutover":
            result = cutover(store, args[1])
        elif command == "--update-backup":
            result = verified_backup(store)
        elif command == "--exit-backup-status":
            result = exit_status(store)
        else:
            raise Failure("دستور ناشناخته است.")
    except (Failure, OSError, IndexError, ValueError) as error:
        print(json.dumps({"status": "error", "message": str(error)}, ensure_ascii=False), flush=True)
        return 1
    print(json.dumps(result, ensure_ascii=False), flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
