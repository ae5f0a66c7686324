#!/usr/bin/env python3
# Stand-in for the RDBA web service (sign-in and registration), which is not rebuilt here.
# Serves POST /token (password and refresh_token grants), POST /register, POST /versions and
# GET /videosources/<uid> (the JSON array in the given file, re-read at each request; [] without one).
# Usage: python3 stubs/rdba.py <port> [<videosources.json>]   (binds 127.0.0.1 only)
# Logs each request to stdout, one line: method, path, body (password masked), answer status.
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode

VIDEO_FILE = sys.argv[2] if len(sys.argv) > 2 else None
tokens = {"access": secrets.token_hex(16), "refresh": secrets.token_hex(16)}


def new_tokens():
    global tokens  # rebound whole, so a request never sees half a pair
    tokens = {"access": secrets.token_hex(16), "refresh": secrets.token_hex(16)}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass  # one line per request is printed by answer()

    def answer(self, status, body, shown):
        data = body.encode("utf-8") if isinstance(body, str) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        line = shown.replace("\r", " ").replace("\n", " ") or "-"
        print("%s %s %s -> %d" % (self.command, self.path, line, status), flush=True)

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length).decode("utf-8", "replace") if length > 0 else ""

    def token(self, body):
        form = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        shown = urlencode({k: ("***" if k == "password" else v) for k, v in form.items()}, safe="*")
        grant, current = form.get("grant_type"), tokens
        if grant == "password" and form.get("username") and form.get("password"):
            pass  # every password grant gets the current pair
        elif grant == "refresh_token" and form.get("refresh_token") == current["refresh"]:
            new_tokens()  # a refresh makes a new pair; the old tokens stop working
        else:
            return self.answer(400, {"error": "invalid_grant"}, shown)
        current = tokens
        self.answer(200, {"access_token": current["access"], "refresh_token": current["refresh"],
                          "token_type": "bearer"}, shown)

    def handle_request(self):
        body = self.read_body()
        if self.command == "POST" and self.path == "/token":
            return self.token(body)
        if self.headers.get("Authorization") != "Bearer " + tokens["access"]:
            return self.answer(401, {"error": "unauthorized"}, body)
        if self.command == "POST" and self.path == "/register":
            try:
                uid = json.loads(body)["uid"]
            except (ValueError, KeyError, TypeError):
                return self.answer(400, {"error": "bad register body"}, body)
            return self.answer(200, {"uid": uid}, body)
        if self.command == "POST" and self.path == "/versions":
            return self.answer(200, {}, body)
        if self.command == "GET" and self.path.startswith("/videosources/"):
            if VIDEO_FILE is None:
                return self.answer(200, "[]", body)
            try:
                with open(VIDEO_FILE, encoding="utf-8") as f:
                    return self.answer(200, f.read(), body)
            except OSError as e:
                return self.answer(500, {"error": str(e)}, body)
        self.answer(404, {"error": "not found"}, body)

    do_GET = handle_request
    do_POST = handle_request
    do_PUT = handle_request
    do_DELETE = handle_request


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("usage: python3 stubs/rdba.py <port> [<videosources.json>]")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("rdba stand-in on 127.0.0.1:%s, video sources from %s" % (sys.argv[1], VIDEO_FILE or "nowhere ([])"), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
