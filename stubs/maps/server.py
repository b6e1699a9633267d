#!/usr/bin/env python3
"""Stand-in for the maps web service, which can't be had here: answers
/maps?...&saddr=A&daddr=B with JSON holding viewport.center.lat/lng of A and
drive.trips[0].distance, the straight-line distance from A to B ("N.N mi", or "N ft"
under a tenth of a mile), from the address table addresses.csv beside this file.
An unknown A gives no viewport, an unknown A or B no trips. Usage: server.py [port]"""
import csv, json, math, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "addresses.csv"), newline="") as f:
    PLACES = {row[0].strip(): (float(row[1]), float(row[2])) for row in csv.reader(f) if row}


def miles(a, b):
    lat1, lng1, lat2, lng2 = map(math.radians, (a[0], a[1], b[0], b[1]))
    h = math.sin((lat2 - lat1) / 2) ** 2 + math.cos(lat1) * math.cos(lat2) * math.sin((lng2 - lng1) / 2) ** 2
    return 2 * 3958.8 * math.asin(math.sqrt(h))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/maps":
            self.send_error(404)
            return
        query = parse_qs(url.query)
        start = PLACES.get(query.get("saddr", [""])[0].strip())
        end = PLACES.get(query.get("daddr", [""])[0].strip())
        answer = {"drive": {"trips": []}}
        if start:
            answer["viewport"] = {"center": {"lat": start[0], "lng": start[1]}}
        if start and end:
            d = miles(start, end)
            text = "%.1f mi" % d if d >= 0.1 else "%d ft" % round(d * 5280)
            answer["drive"]["trips"].append({"distance": text})
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 80), Handler).serve_forever()
