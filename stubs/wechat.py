#!/usr/bin/env python3
"""Stand-in for the work-messaging (WeChat) service that Messaging.WeChatSend posts to.

Every POST is kept as a received message: GET /messages answers them all as a JSON array,
and each is also printed (./start.sh writes them to run/wechat.out).
Usage: wechat.py [port]   (listens on 127.0.0.1, default 8090)
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MESSAGES = []


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        message = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        MESSAGES.append(message)
        print(json.dumps(message, ensure_ascii=False), flush=True)
        self.answer({"errcode": 0, "errmsg": "ok"})

    def do_GET(self):
        self.answer(MESSAGES)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8090), Handler).serve_forever()
