#!/usr/bin/env python3
"""Stand-in for the web hosts that the program's jobs reach (one small server for all of them):

- the Google Drive API and its OAuth 2.0 sign-in (ClaudeRunner/OAuthAuthorizer.cs,
  Storage/GoogleDrive/DriveProvider.cs): an authorize page that sends the browser back to the
  program's loopback listener with a code, the token exchange (the PKCE verifier is checked against
  the challenge given at the authorize step), token refresh and revocation, the account call and
  the file calls (list and search, read, download, create folder, upload, replace, rename, move,
  trash); the drive is the folder FOLDER/drive (sub-folders are Drive folders);
- the update site (App/Planning/App.Planning.Miseajour.cs): the release description of
  the newest release (/releases/latest) and the list of all (/releases), made from the folders
  FOLDER/releases/<version>/, each holding the exe, its block manifest and an optional notes.txt;
  the files themselves, with byte ranges for the block download (Animation/ChunkedDownloader.cs);
- the reader service of community feedback (App/Drawing/Feedback.cs): /read/<page address>
  answers the text of that page, kept as FOLDER/pages/<host>/<path> (".md" or ".txt" may end it);
- the chat page that some commands open with a question (/chat?q=...): a page holding the question;
- any other file of FOLDER by its path, e.g. the AI comparison file that CREWMON_COMPARATIF_URL
  names (App/Drawing/AiBenchmarkSync.cs): FOLDER/media/comparatif/benchmarks-ia-v2.json.

Usage: python3 web_standin.py PORT FOLDER
"""
import base64
import email.parser
import email.policy
import hashlib
import json
import mimetypes
import os
import re
import secrets
import shutil
import sys
import time
import urllib.parse
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 47970
FOLDER = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else ".")
DRIVE = os.path.join(FOLDER, "drive")
TRASH = os.path.join(FOLDER, "drive-trash")
RELEASES = os.path.join(FOLDER, "releases")
PAGES = os.path.join(FOLDER, "pages")
FOLDER_MIME = "application/vnd.google-apps.folder"

codes = {}    # authorization code -> what the authorize step was given
tokens = {}   # access token -> client id
refresh = {}  # refresh token -> (client id, scope)


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def version_key(name):
    return tuple(int(n) for n in re.findall(r"\d+", name)) or (0,)


# ----- Drive: a file's id is its path under FOLDER/drive in hexadecimal, padded with zeros to 20
# characters at least (Drive's ids are long words, which the program tells from paths); the drive
# itself is "root" -----

def path_of(item_id):
    if item_id in ("", "root"):
        return DRIVE
    try:
        relative = bytes.fromhex(item_id.lstrip("0")).decode("utf-8")
    except ValueError:
        return None
    full = os.path.normpath(os.path.join(DRIVE, relative))
    return full if full.startswith(DRIVE + os.sep) else None


def id_of(path):
    return "root" if path == DRIVE else os.path.relpath(path, DRIVE).replace(os.sep, "/").encode("utf-8").hex().rjust(20, "0")


def item(path):
    folder = os.path.isdir(path)
    stat = os.stat(path)
    parent = os.path.dirname(path)
    entry = {
        "id": id_of(path),
        "name": os.path.basename(path) if path != DRIVE else "My Drive",
        "mimeType": FOLDER_MIME if folder else (mimetypes.guess_type(path)[0] or "application/octet-stream"),
        "parents": [] if path == DRIVE else [id_of(parent)],
        "modifiedTime": datetime.fromtimestamp(stat.st_mtime, timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.000Z"),
        "webViewLink": "http://127.0.0.1:%d/drive/v3/files/%s?alt=media" % (PORT, urllib.parse.quote(id_of(path), safe="")),
        "trashed": False,
    }
    if not folder:
        entry["size"] = str(stat.st_size)
    return entry


def quoted(text, position):
    """The quoted string of a Drive query that starts at position; returns (value, next position)."""
    value, i = "", position + 1
    while i < len(text) and text[i] != "'":
        if text[i] == "\\" and i + 1 < len(text):
            i += 1
        value += text[i]
        i += 1
    return value, i + 1


def matches(query):
    """The files that a Drive query (q) selects: "'<id>' in parents", "name contains '<w>'",
    "fullText contains '<w>'", joined by and/or, with "trashed = false"."""
    parents, names, texts = [], [], []
    i = 0
    while i < len(query):
        if query[i] == "'":
            value, i = quoted(query, i)
            rest = query[i:].lstrip()
            if rest.startswith("in parents"):
                parents.append(value)
            continue
        for word, found in (("name contains", names), ("fullText contains", texts)):
            if query.startswith(word, i):
                j = query.index("'", i)
                value, i = quoted(query, j)
                found.append(value.lower())
                break
        else:
            i += 1
    if parents:
        folder = path_of(parents[0])
        candidates = [os.path.join(folder, n) for n in sorted(os.listdir(folder))] if folder and os.path.isdir(folder) else []
    else:
        candidates = [os.path.join(d, n) for d, subs, files in os.walk(DRIVE) for n in sorted(subs + files)]
    chosen = []
    for path in candidates:
        if not names and not texts:
            chosen.append(path)
            continue
        hit = any(w in os.path.basename(path).lower() for w in names)
        if not hit and texts and os.path.isfile(path):
            with open(path, "rb") as f:
                content = f.read(2_000_000).decode("utf-8", "replace").lower()
            hit = any(w in content for w in texts)
        if hit:
            chosen.append(path)
    return chosen


def order(paths, order_by):
    if order_by and order_by.startswith("folder"):
        return sorted(paths, key=lambda p: (not os.path.isdir(p), os.path.basename(p).lower()))
    return paths


def multipart_parts(content_type, body):
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + body)
    return [(part.get_content_type(), part.get_param("name", header="content-disposition"),
             part.get_filename(), part.get_payload(decode=True) or b"") for part in message.iter_parts()]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body, content_type="application/json; charset=utf-8", headers=()):
        data = body if isinstance(body, bytes) else (json.dumps(body) if not isinstance(body, str) else body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def error(self, code, reason, message):
        self.send(code, {"error": {"code": code, "message": message, "errors": [{"reason": reason, "message": message}]}})

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def split(self):
        address = urllib.parse.urlsplit(self.path)
        return address.path, {k: v[-1] for k, v in urllib.parse.parse_qs(address.query, keep_blank_values=True).items()}

    # ----- GET -----
    def do_GET(self):
        path, query = self.split()
        if path.startswith("/read/"):
            return self.read_page(self.path[len("/read/"):])
        if path == "/chat":
            text = query.get("q", "")
            return self.send(200, "<html><body><pre>%s</pre></body></html>" % text.replace("&", "&amp;").replace("<", "&lt;"), "text/html; charset=utf-8")
        if path == "/oauth/authorize":
            return self.authorize(query)
        if path.startswith("/drive/v3/"):
            return self.drive_get(path[len("/drive/v3/"):], query)
        if path in ("/releases/latest", "/releases"):
            return self.releases(path.endswith("/latest"))
        return self.file(urllib.parse.unquote(path))

    do_HEAD = do_GET

    def read_page(self, address):
        parts = urllib.parse.urlsplit(address)
        name = (parts.netloc + parts.path).rstrip("/") or "index"
        if parts.path in ("", "/"):
            name += "/index"
        if parts.query:
            name += "_" + parts.query
        name = re.sub(r"[^A-Za-z0-9._/-]", "_", name)
        base = os.path.normpath(os.path.join(PAGES, name))
        for candidate in (base, base + ".md", base + ".txt"):
            if candidate.startswith(PAGES + os.sep) and os.path.isfile(candidate):
                with open(candidate, encoding="utf-8") as f:
                    return self.send(200, f.read(), "text/plain; charset=utf-8")
        self.send(404, "No page kept for %s (looked for %s)" % (address, base), "text/plain; charset=utf-8")

    def file(self, path):
        full = os.path.normpath(os.path.join(FOLDER, path.lstrip("/")))
        if not full.startswith(FOLDER + os.sep) or not os.path.isfile(full):
            return self.send(404, "Not found: " + path, "text/plain; charset=utf-8")
        with open(full, "rb") as f:
            data = f.read()
        kind = mimetypes.guess_type(full)[0] or "application/octet-stream"
        asked = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
        if asked:
            start = int(asked.group(1))
            end = min(int(asked.group(2)) if asked.group(2) else len(data) - 1, len(data) - 1)
            if start > end:
                return self.send(416, b"", kind, [("Content-Range", "bytes */%d" % len(data))])
            return self.send(206, data[start:end + 1], kind, [("Content-Range", "bytes %d-%d/%d" % (start, end, len(data))), ("Accept-Ranges", "bytes")])
        self.send(200, data, kind, [("Accept-Ranges", "bytes")])

    # ----- updates -----
    def release(self, version):
        folder = os.path.join(RELEASES, version)
        notes = os.path.join(folder, "notes.txt")
        assets = [{"name": n, "size": os.path.getsize(os.path.join(folder, n)),
                   "browser_download_url": "http://127.0.0.1:%d/releases/%s/%s" % (PORT, urllib.parse.quote(version), urllib.parse.quote(n))}
                  for n in sorted(os.listdir(folder)) if n != "notes.txt" and os.path.isfile(os.path.join(folder, n))]
        return {
            "tag_name": "v" + version,
            "name": version,
            "body": open(notes, encoding="utf-8").read() if os.path.isfile(notes) else "",
            "html_url": "http://127.0.0.1:%d/releases/%s/" % (PORT, urllib.parse.quote(version)),
            "publishedAt": datetime.fromtimestamp(os.path.getmtime(folder), timezone.utc).isoformat(),
            "prerelease": False,
            "assets": assets,
        }

    def releases(self, latest):
        versions = sorted((v for v in os.listdir(RELEASES) if os.path.isdir(os.path.join(RELEASES, v))), key=version_key) if os.path.isdir(RELEASES) else []
        if latest:
            return self.send(200, self.release(versions[-1])) if versions else self.send(404, {"message": "Not Found"})
        self.send(200, [self.release(v) for v in reversed(versions)])

    # ----- OAuth -----
    def authorize(self, query):
        # The consent is given at once: the browser is sent back to the program's loopback address.
        back = query.get("redirect_uri", "")
        if not back.startswith("http://127.0.0.1:") and not back.startswith("http://localhost:"):
            return self.send(400, "redirect_uri must be a loopback address", "text/plain; charset=utf-8")
        if query.get("response_type") != "code" or query.get("code_challenge_method") != "S256" or not query.get("code_challenge") or not query.get("client_id"):
            answer = {"error": "invalid_request", "state": query.get("state", "")}
        else:
            code = secrets.token_urlsafe(24)
            codes[code] = {"client": query["client_id"], "back": back, "challenge": query["code_challenge"], "scope": query.get("scope", "")}
            answer = {"code": code, "state": query.get("state", ""), "scope": query.get("scope", "")}
        target = back + ("&" if "?" in back else "?") + urllib.parse.urlencode(answer)
        self.send(302, "", "text/plain", [("Location", target)])

    def token(self, form):
        grant = form.get("grant_type")
        if grant == "authorization_code":
            asked = codes.pop(form.get("code", ""), None)
            if asked is None or asked["client"] != form.get("client_id") or asked["back"] != form.get("redirect_uri"):
                return self.send(400, {"error": "invalid_grant", "error_description": "unknown code, client or redirect address"})
            if b64url(hashlib.sha256(form.get("code_verifier", "").encode("ascii")).digest()) != asked["challenge"]:
                return self.send(400, {"error": "invalid_grant", "error_description": "code_verifier does not match the code_challenge"})
            client, scope = asked["client"], asked["scope"]
            renew = secrets.token_urlsafe(32)
            refresh[renew] = (client, scope)
        elif grant == "refresh_token":
            renew = form.get("refresh_token", "")
            if renew not in refresh or refresh[renew][0] != form.get("client_id"):
                return self.send(400, {"error": "invalid_grant", "error_description": "unknown refresh token"})
            client, scope = refresh[renew]
            renew = None
        else:
            return self.send(400, {"error": "unsupported_grant_type"})
        access = secrets.token_urlsafe(32)
        tokens[access] = client
        answer = {"access_token": access, "expires_in": 3600, "scope": scope, "token_type": "Bearer"}
        if renew:
            answer["refresh_token"] = renew
        self.send(200, answer)

    # ----- Drive -----
    def signed_in(self):
        auth = self.headers.get("Authorization") or ""
        if auth.split(" ", 1)[-1] in tokens:
            return True
        self.error(401, "authError", "Invalid Credentials")
        return False

    def drive_get(self, rest, query):
        if not self.signed_in():
            return
        os.makedirs(DRIVE, exist_ok=True)
        if rest == "about":
            user = os.environ.get("USER") or "user"
            return self.send(200, {"user": {"emailAddress": user + "@127.0.0.1", "displayName": user}})
        if rest == "files":
            size = int(query.get("pageSize") or 100)
            start = int(query.get("pageToken") or 0)
            found = order(matches(query.get("q", "")), query.get("orderBy"))
            answer = {"files": [item(p) for p in found[start:start + size]]}
            if start + size < len(found):
                answer["nextPageToken"] = str(start + size)
            return self.send(200, answer)
        if rest.startswith("files/"):
            item_id, _, export = urllib.parse.unquote(rest[len("files/"):]).partition("/export")
            path = path_of(item_id)
            if path is None or not os.path.exists(path):
                return self.error(404, "notFound", "File not found: " + item_id)
            if query.get("alt") == "media" or export:
                if os.path.isdir(path):
                    return self.error(403, "fileNotDownloadable", "Only files with binary content can be downloaded")
                with open(path, "rb") as f:
                    return self.send(200, f.read(), item(path)["mimeType"])
            return self.send(200, item(path))
        self.error(404, "notFound", "No such call")

    def drive_write(self, rest, query, upload):
        if not self.signed_in():
            return
        os.makedirs(DRIVE, exist_ok=True)
        body = self.body()
        kind = self.headers.get("Content-Type") or ""
        if self.command == "POST" and rest == "files":
            if upload:
                parts = multipart_parts(kind, body)
                meta, content = json.loads(parts[0][3] or b"{}"), parts[1][3] if len(parts) > 1 else b""
            else:
                meta, content = json.loads(body or b"{}"), None
            parent = path_of((meta.get("parents") or ["root"])[0])
            name = os.path.basename(meta.get("name") or "")
            if parent is None or not os.path.isdir(parent) or not name:
                return self.error(404, "notFound", "Parent folder not found")
            path = os.path.join(parent, name)
            if meta.get("mimeType") == FOLDER_MIME:
                os.makedirs(path, exist_ok=True)
            else:
                with open(path, "wb") as f:
                    f.write(content or b"")
            return self.send(200, item(path))
        if self.command == "PATCH" and rest.startswith("files/"):
            path = path_of(urllib.parse.unquote(rest[len("files/"):]))
            if path is None or not os.path.exists(path) or path == DRIVE:
                return self.error(404, "notFound", "File not found")
            if upload:
                with open(path, "wb") as f:
                    f.write(body)
                return self.send(200, item(path))
            meta = json.loads(body or b"{}")
            if meta.get("trashed") is True:
                os.makedirs(TRASH, exist_ok=True)
                shutil.move(path, os.path.join(TRASH, "%d-%s" % (time.time_ns(), os.path.basename(path))))
                return self.send(200, {"id": urllib.parse.unquote(rest[len("files/"):]), "trashed": True})
            target = os.path.dirname(path)
            if query.get("addParents"):
                target = path_of(query["addParents"])
                if target is None or not os.path.isdir(target):
                    return self.error(404, "notFound", "Folder not found")
            moved = os.path.join(target, os.path.basename(meta.get("name") or os.path.basename(path)))
            if moved != path:
                shutil.move(path, moved)
            return self.send(200, item(moved))
        self.error(404, "notFound", "No such call")

    # ----- POST / PATCH -----
    def do_POST(self):
        path, query = self.split()
        if path == "/oauth/token":
            return self.token({k: v[-1] for k, v in urllib.parse.parse_qs(self.body().decode("utf-8")).items()})
        if path == "/oauth/revoke":
            gone = urllib.parse.parse_qs(self.body().decode("utf-8")).get("token", [""])[-1]
            known = tokens.pop(gone, None) is not None or refresh.pop(gone, None) is not None
            return self.send(200 if known else 400, {} if known else {"error": "invalid_token"})
        if path.startswith("/drive/v3/"):
            return self.drive_write(path[len("/drive/v3/"):], query, False)
        if path.startswith("/upload/drive/v3/"):
            return self.drive_write(path[len("/upload/drive/v3/"):], query, True)
        self.send(404, {"error": "no such call"})

    def do_PATCH(self):
        path, query = self.split()
        if path.startswith("/drive/v3/"):
            return self.drive_write(path[len("/drive/v3/"):], query, False)
        if path.startswith("/upload/drive/v3/"):
            return self.drive_write(path[len("/upload/drive/v3/"):], query, True)
        self.send(404, {"error": "no such call"})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
