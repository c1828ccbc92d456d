#!/usr/bin/env python3
"""Stand-in for the IP-location web service that AddressManager calls (no outside network here).

An HTTP proxy-style server: the site reaches it through the proxy set in web/Web.config, so the
request line holds the service's own URL; only its ip parameter is read. It answers the service's
JSON shape (Chinese as \\uXXXX) from the ranges in iplocation.csv, and status 1 for an unknown ip.
Usage: iplocation.py [port]   (listens on 127.0.0.1, default 8089)
"""
import csv, ipaddress, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

RANGES = []
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "iplocation.csv"), encoding="utf-8") as f:
    for row in csv.reader(line for line in f if not line.startswith("#")):
        RANGES.append((int(ipaddress.ip_address(row[0])), int(ipaddress.ip_address(row[1])), row[2:]))


def locate(ip):
    try:
        n = int(ipaddress.ip_address(ip))
    except ValueError:
        return None
    for first, last, info in RANGES:
        if first <= n <= last:
            return info
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        ip = parse_qs(urlsplit(self.path).query).get("ip", [""])[0]
        info = locate(ip)
        if info is None:
            body = {"status": 1, "message": "Internal Service Error:ip[%s] loc failed" % ip}
        else:
            address, x, y, city, city_code, province = info
            body = {"address": "CN|" + province, "content": {"address": address, "address_detail": {
                "city": city, "city_code": int(city_code), "district": "", "province": province,
                "street": "", "street_number": ""}, "point": {"x": x, "y": y}}, "status": 0}
        data = json.dumps(body, separators=(",", ":")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
