#!/usr/bin/env python3
"""Stand-in for the Optimus Cloud service that 004 Cloud/OptimusCloud*.cs talks to: the sign-in
service (OPTIMUS_CLOUD_SERVICE_URL), the portal (OPTIMUS_PORTAL_URL) and the Azure Functions
(OPTIMUS_FUNCTIONS_URL) in one server. It keeps accounts, linked instruments and storage usage in
memory and hands out SAS tokens for the azurite blob emulator (OPTIMUS_BLOB_URL), signed with the
emulator's public dev key. The licence query always answers that no module is licensed. Accounts
registered with a password (the account dialog's way) sign in with the password grant; a password
reset is taken for a known email (the mail with its link is not sent).

    python3 stubs/cloud-service/server.py [port]      (default 7071, on 127.0.0.1)
"""
import base64, hashlib, hmac, json, os, secrets, sys, threading, urllib.parse, urllib.request
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BLOB_URL = os.environ.get("OPTIMUS_BLOB_URL", "http://127.0.0.1:10000/devstoreaccount1").rstrip("/")
BLOB_ACCOUNT = urllib.parse.urlsplit(BLOB_URL).path.strip("/")
BLOB_KEY = base64.b64decode("Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==")
SAS_VERSION = "2018-11-09"
QUOTA = {0: 0, 1: 1 << 30, 2: 10 << 30, 3: 100 << 30}  # bytes per account type

lock = threading.Lock()
accounts = {}       # id -> {id, name, email, type, instruments: {serial: key}, usage: {FileType: bytes}}
codes = {}          # authorisation code -> (account id, code challenge, redirect uri)
access_tokens = {}  # access token -> (account id, expiry)
refresh_tokens = {} # refresh token -> account id
# Passwords known from breaches ("PWNED"); one holding the user's name or email is "BANNED".
BREACHED = {"password", "password1", "12345678", "123456789", "1234567890", "qwertyui", "qwertyuiop", "iloveyou", "11111111", "abc12345"}


def sign(string_to_sign):
    return base64.b64encode(hmac.new(BLOB_KEY, string_to_sign.encode(), hashlib.sha256).digest()).decode()


def expiry(delta):
    return (datetime.now(timezone.utc) + delta).strftime("%Y-%m-%dT%H:%M:%SZ")


def service_sas(resource, permissions, until):
    """A service SAS for a container ("c") or one blob ("b") under /<account>/<resource>."""
    kind = "b" if "/" in resource else "c"
    fields = [permissions, "", until, f"/blob/{BLOB_ACCOUNT}/{resource}", "", "", "", SAS_VERSION, kind, "", "", "", "", "", ""]
    return urllib.parse.urlencode({"sv": SAS_VERSION, "sr": kind, "sp": permissions, "se": until, "sig": sign("\n".join(fields))})


def create_container(name):
    """Each account's files live in its own container; an account SAS (permission c) creates it."""
    until = expiry(timedelta(minutes=5))
    sig = sign("\n".join([BLOB_ACCOUNT, "c", "b", "c", "", until, "", "", SAS_VERSION, ""]))
    query = urllib.parse.urlencode({"sv": SAS_VERSION, "ss": "b", "srt": "c", "sp": "c", "se": until, "sig": sig})
    request = urllib.request.Request(f"{BLOB_URL}/{name}?restype=container&{query}", method="PUT", headers={"x-ms-version": SAS_VERSION})
    try:
        urllib.request.urlopen(request).close()
    except urllib.error.HTTPError as e:
        if e.code != 409:  # 409: it exists already
            raise


def hash_password(password):
    return hashlib.sha256(password.encode()).hexdigest()


def new_tokens(account_id):
    access, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
    access_tokens[access] = (account_id, datetime.now(timezone.utc) + timedelta(hours=1))
    refresh_tokens[refresh] = account_id
    return {"token_type": "Bearer", "expires_in": 3600, "access_token": access, "refresh_token": refresh}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None, location=None):
        data = body if isinstance(body, str) else json.dumps(body) if body is not None else ""
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data.encode())))
        self.end_headers()
        self.wfile.write(data.encode())

    def account(self):
        """The signed-in account of the request's bearer token, or None."""
        auth = self.headers.get("Authorization", "")
        token = access_tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        return accounts[token[0]] if token and token[1] > datetime.now(timezone.utc) else None

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        arg = lambda name: query.get(name, [None])[0]
        with lock:
            if url.path == "/oauth/authorize":
                return self.authorize(arg)
            if url.path == "/nth" and arg("a") == "pr":
                return self.password_reset(arg("e"))
            if url.path.startswith("/share/"):
                # The portal's share page hands the link on to the app's own scheme.
                return self.answer(302, location="noisetools://share/" + url.path[len("/share/"):])
            account = self.account()
            if account is None:
                return self.answer(401, {"error": "unauthorized"})
            if url.path == "/nth":
                return self.nth(account, arg)
            if url.path == "/GetStorageKey":
                return self.storage_key(account, query.get("b"))
            if url.path == "/StorageSize/Usage":
                return self.answer(200, [{"name": k, "size": str(v)} for k, v in account["usage"].items()])
            if url.path == "/StorageSize/Quota/TOTAL":
                return self.answer(200, {"size": str(QUOTA[account["type"]])})
        self.answer(404, {"error": "not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in urllib.parse.parse_qs(self.rfile.read(length).decode()).items()}
        with lock:
            if self.path == "/oauth/access_token":
                return self.access_token(form)
            if self.path == "/nth" and form.get("a") == "ru":
                return self.register(form.get("e"), form.get("n"), form.get("p"))
        self.answer(404, {"error": "not found"})

    def do_PUT(self):
        length = int(self.headers.get("Content-Length", 0))
        body = json.loads(self.rfile.read(length) or b"{}")
        with lock:
            account = self.account()
            if account is None:
                return self.answer(401, {"error": "unauthorized"})
            if self.path.startswith("/StorageSize/Usage/"):
                kind = self.path[len("/StorageSize/Usage/"):]
                account["usage"][kind] = account["usage"].get(kind, 0) + int(body["usageAddition"])
                return self.answer(200, {"name": kind, "size": str(account["usage"][kind])})
        self.answer(404, {"error": "not found"})

    def authorize(self, arg):
        """The sign-in page: signs in the user named by login_hint (a new one gets a Basic account)
        and sends the browser back to the app with a code bound to its PKCE challenge."""
        email = arg("login_hint")
        if not email or arg("code_challenge_method") != "S256":
            return self.answer(400, {"error": "invalid_request"})
        account = next((a for a in accounts.values() if a["email"] == email), None)
        if account is None:
            account = {"id": len(accounts) + 1, "name": arg("name") or email.split("@")[0], "email": email, "type": 1,
                       "instruments": {}, "usage": {}}
            accounts[account["id"]] = account
            create_container(f"oca{account['id']}")
        code = secrets.token_urlsafe(16)
        codes[code] = (account["id"], arg("code_challenge"), arg("redirect_uri"))
        self.answer(302, location=arg("redirect_uri") + "?" + urllib.parse.urlencode({"code": code}))

    def access_token(self, form):
        if form.get("grant_type") == "authorization_code":
            account_id, challenge, redirect = codes.pop(form.get("code"), (None, None, None))
            verifier = form.get("code_verifier", "").encode()
            if account_id is None or redirect != form.get("redirect_uri") or base64.urlsafe_b64encode(hashlib.sha256(verifier).digest()).decode().rstrip("=") != challenge:
                return self.answer(400, {"error": "invalid_grant"})
            return self.answer(200, new_tokens(account_id))
        if form.get("grant_type") == "password":
            account = next((a for a in accounts.values() if a["email"] == form.get("username") and a.get("password") == hash_password(form.get("password", ""))), None)
            return self.answer(200, new_tokens(account["id"])) if account else self.answer(400, {"error": "invalid_grant"})
        if form.get("grant_type") == "refresh_token" and form.get("refresh_token") in refresh_tokens:
            return self.answer(200, new_tokens(refresh_tokens.pop(form["refresh_token"])))
        self.answer(401, {"error": "invalid_grant"})

    def register(self, email, name, password):
        if not email or not password or any(a["email"] == email for a in accounts.values()):
            return self.answer(200, "ERROR")
        if password.lower() in BREACHED:
            return self.answer(200, "PWNED")
        if any(word and word.lower() in password.lower() for word in (name, email, email.split("@")[0])):
            return self.answer(200, "BANNED")
        account = {"id": len(accounts) + 1, "name": name or email.split("@")[0], "email": email, "type": 1,
                   "instruments": {}, "usage": {}, "password": hash_password(password)}
        accounts[account["id"]] = account
        create_container(f"oca{account['id']}")
        self.answer(200, "OK")

    def password_reset(self, email):
        self.answer(200, "OK" if any(a["email"] == email for a in accounts.values()) else "ERROR")

    def nth(self, account, arg):
        action = arg("a")
        if action == "gu":
            return self.answer(200, {key: account[key] for key in ("id", "name", "email", "type")})
        if action == "m":
            return self.answer(200, [])  # licence query: no module is licensed, always
        if action == "li":
            return self.answer(200, [{"serial": s, "isQuantum": False} for s in account["instruments"]])
        if action == "ln" and arg("s") and arg("ik"):
            account["instruments"][arg("s")] = arg("ik")
            return self.answer(200, "OK")
        if action == "un" and account["instruments"].pop(arg("s"), None) is not None:
            return self.answer(200, "OK")
        self.answer(200, "ERROR")

    def storage_key(self, account, blobs):
        """Without b: a SAS for the account's container (read, add, create, write, delete, list).
        With b (blob names, one b each): one read-only SAS per blob, in order."""
        container = f"oca{account['id']}"
        if not blobs:
            until = expiry(timedelta(hours=1))
            return self.answer(200, {"Expiration": until, "SasToken": "?" + service_sas(container, "racwdl", until)})
        until = expiry(timedelta(days=7))
        self.answer(200, {"expiration": until, "sasTokens": ["?" + service_sas(f"{container}/{name}", "r", until) for name in blobs]})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 7071), Handler).serve_forever()
