#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API (api.telegram.org), for local runs and tests of Norvalix.

Start:  python3 stubs/telegram_api.py --port 5082
Point the program at it:  Norvalix__Telegram__ApiBaseUrl=http://127.0.0.1:5082

Bot API (POST /bot<TOKEN>/<method>, JSON in and out, state in memory):
  getMe, deleteWebhook, getUpdates (offset; waits at most 5 s for updates), sendMessage,
  editMessageText, answerCallbackQuery. Any token of the form 123456789:xxxxxxxxxx is a bot
  whose id is the number before the colon; a token whose secret begins with "bad" answers 401.
Side door for the Telegram user (not part of the Bot API):
  POST /_user/message {"chat_id": 5, "text": "/start CODE", "first_name": "Ann"}
       optional "chat_type" (default private), "title"; queued as a message update.
  POST /_user/press   {"chat_id": 5, "data": "approve:<id>", "first_name": "Ann"}
       optional "message_id" (default: the bot's latest message to that chat); queued as a
       callback_query update.
  GET  /_user/sent    everything the bot sent: sendMessage, editMessageText, answerCallbackQuery.
"""
import argparse
import json
import re
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TOKEN = re.compile(r"^(\d{3,20}):([A-Za-z0-9_-]{10,100})$")
MAX_WAIT = 5.0

cond = threading.Condition()
updates = []   # queued updates, dropped once acknowledged by an offset
sent = []      # what the bot sent, in order
counters = {"update": 1, "message": 1, "callback": 1}


def next_id(name):
    with cond:  # the condition's lock is re-entrant
        counters[name] += 1
        return counters[name] - 1


def queue_update(key, payload):
    with cond:
        update = {"update_id": next_id("update"), key: payload}
        updates.append(update)
        cond.notify_all()
        return update


def user(body):
    return {"id": body.get("user_id", body["chat_id"]), "is_bot": False,
            "first_name": body.get("first_name", "Test"), "username": body.get("username")}


def chat(body):
    c = {"id": body["chat_id"], "type": body.get("chat_type", "private")}
    if body.get("title"):
        c["title"] = body["title"]
    else:
        c["first_name"] = body.get("first_name", "Test")
    return c


def bot_method(bot_id, method, body):
    """Returns (status, result-or-error-description)."""
    if method == "getMe":
        return 200, {"id": bot_id, "is_bot": True, "first_name": "Test", "username": "test_bot"}
    if method == "deleteWebhook":
        return 200, True
    if method == "getUpdates":
        offset = body.get("offset") or 0
        deadline = time.monotonic() + min(float(body.get("timeout") or 0), MAX_WAIT)
        with cond:
            updates[:] = [u for u in updates if u["update_id"] >= offset]
            while not updates and time.monotonic() < deadline:
                cond.wait(deadline - time.monotonic())
            return 200, list(updates)
    if method == "sendMessage":
        with cond:
            message = {"message_id": next_id("message"), "date": int(time.time()),
                       "chat": {"id": body["chat_id"], "type": "private"}, "text": body.get("text")}
            sent.append({"method": method, "chat_id": body["chat_id"], "message_id": message["message_id"],
                         "text": body.get("text"), "reply_markup": body.get("reply_markup")})
        return 200, message
    if method in ("editMessageText", "answerCallbackQuery"):
        with cond:
            sent.append(dict(body, method=method))
        return 200, True
    return 404, "Not Found"


class Handler(BaseHTTPRequestHandler):
    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return json.loads(data) if data.strip() else {}

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        # Said outright, so a client never sends a second request on the closed connection.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        body = self.read_body() if self.command == "POST" else {}
        m = re.match(r"^/bot([^/]+)/(\w+)$", self.path.split("?")[0])
        if m:
            token = TOKEN.match(m.group(1))
            if not token or token.group(2).lower().startswith("bad"):
                return self.reply(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
            status, result = bot_method(int(token.group(1)), m.group(2), body)
            if status != 200:
                return self.reply(status, {"ok": False, "error_code": status, "description": result})
            return self.reply(200, {"ok": True, "result": result})
        if self.path == "/_user/sent":
            with cond:
                return self.reply(200, list(sent))
        if self.path == "/_user/message" and self.command == "POST":
            message = {"message_id": next_id("message"), "from": user(body), "chat": chat(body),
                       "date": int(time.time()), "text": body.get("text", "")}
            return self.reply(200, queue_update("message", message))
        if self.path == "/_user/press" and self.command == "POST":
            with cond:
                ours = [s["message_id"] for s in sent if s["method"] == "sendMessage" and s["chat_id"] == body["chat_id"]]
            message_id = body.get("message_id") or (ours[-1] if ours else 0)
            callback = {"id": "cb%d" % next_id("callback"), "from": user(body), "data": body.get("data"),
                        "message": {"message_id": message_id, "chat": chat(body), "date": 0}}
            return self.reply(200, queue_update("callback_query", callback))
        return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})

    do_GET = do_POST = handle_any

    def log_message(self, fmt, *args):
        # The bot token is in the path, so requests are logged by method name only.
        print("%s %s" % (self.command, re.sub(r"/bot[^/]+/", "/bot<token>/", self.path)), flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Telegram Bot API stand-in")
    parser.add_argument("--port", type=int, default=5082)
    args = parser.parse_args()
    print("Telegram Bot API stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
