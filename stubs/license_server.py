#!/usr/bin/env python3
"""Stand-in for the Norvalix licence server (Norvalix:LicenseServerUrl): licence, sync relay,
backup recovery, support contacts and the OTP mail relay, all on one host.

It always refuses, with the codes the API's clients map, and never answers active/approved/waiting:
  POST /api/v1/trial                         -> 409 trial_used
  POST /api/v1/activate, /api/v1/check       -> 404 license_key_not_found
  POST /api/v1/backup-recovery[/status]      -> 503 backup_recovery_unavailable
  POST /api/v1/sync/*                        -> 403 sync_not_allowed (reason no_subscription)
  GET  /api/v1/support                       -> 404 (the API shows its default contacts)
The mail relay does its real work: POST /api/v1/mail/otp appends each message as one JSON line
to <mailbox>/otp-mail.jsonl and prints it, so the code can be read.

Start: python3 stubs/license_server.py --port 5081 --mailbox /tmp/norvalix-mail
Point the API at it: Norvalix__LicenseServerUrl=http://127.0.0.1:5081
"""
import argparse
import json
import os
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    "/api/v1/trial": (409, "trial_used", "Pulsuz sınaq artıq istifadə olunub"),
    "/api/v1/activate": (404, "license_key_not_found", "Belə lisenziya açarı tapılmadı"),
    "/api/v1/check": (404, "license_key_not_found", "Belə lisenziya açarı tapılmadı"),
    "/api/v1/backup-recovery": (503, "backup_recovery_unavailable", "Bərpa xidməti əlçatmazdır"),
    "/api/v1/backup-recovery/status": (503, "backup_recovery_unavailable", "Bərpa xidməti əlçatmazdır"),
}
SYNC_REFUSAL = (403, "sync_not_allowed", "Sinxronizasiya abunəsi yoxdur")


class Handler(BaseHTTPRequestHandler):
    mailbox = "."

    def read_body(self):
        # The API's HttpClient sends JSON bodies chunked, so both framings are read.
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def answer(self, status, body=None, content_type="application/json"):
        data = b"" if body is None else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        # Said outright, so a client never sends a second request on the closed connection.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, status, code, title, **extra):
        self.answer(status, {"title": title, "status": status, "code": code, **extra},
                    "application/problem+json")

    def do_GET(self):
        # /api/v1/support and everything else: not found.
        self.answer(404)

    def do_POST(self):
        path = self.path.split("?")[0]
        body = self.read_body()
        if path == "/api/v1/mail/otp":
            return self.mail(body)
        if path in REFUSALS:
            return self.refuse(*REFUSALS[path])
        if path.startswith("/api/v1/sync/"):
            return self.refuse(*SYNC_REFUSAL, reason="no_subscription")
        self.answer(404)

    def mail(self, body):
        try:
            message = json.loads(body)
        except ValueError:
            message = None
        if not isinstance(message, dict) or "@" not in str(message.get("email", "")):
            return self.refuse(400, "email_invalid", "E-poçt ünvanı düzgün deyil")
        entry = {"atUtc": datetime.now(timezone.utc).isoformat(), **message}
        with open(os.path.join(self.mailbox, "otp-mail.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(entry, ensure_ascii=False) + "\n")
        print(f"MAIL to {entry.get('email')} ({entry.get('purpose')}, {entry.get('language')}): "
              f"code {entry.get('code')}", flush=True)
        self.answer(200, {"sent": True})


def main():
    parser = argparse.ArgumentParser(description="Norvalix licence-server stand-in (always refuses).")
    parser.add_argument("--port", type=int, default=5081)
    parser.add_argument("--mailbox", default="/tmp/norvalix-mail")
    args = parser.parse_args()
    os.makedirs(args.mailbox, exist_ok=True)
    Handler.mailbox = args.mailbox
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"licence-server stand-in on http://127.0.0.1:{args.port}, mailbox {args.mailbox}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
