#!/usr/bin/env python3
"""Stand-in for the launcher's web servers: the news feed host, the tro-lr-bucket website
(backgrounds, launcher manifest and installer) and the four games' S3 buckets.

Serves the files of a data folder on 127.0.0.1. `GET /<folder>?list-type=2` answers an S3
ListObjectsV2 result for the files below that folder, computed from the files as they are now.

Usage: server.py DATA_DIR PORT   (PORT 0 picks a free port; the chosen one is printed)
"""
import hashlib
import os
import sys
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs, unquote
from xml.sax.saxutils import escape

ROOT = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "data"))


def list_bucket(folder):
    entries = []
    for dirpath, _, files in os.walk(folder):
        for name in sorted(files):
            path = os.path.join(dirpath, name)
            with open(path, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            key = os.path.relpath(path, folder).replace(os.sep, "/")
            entries.append(f"<Contents><Key>{escape(key)}</Key><Size>{os.path.getsize(path)}</Size>"
                           f"<ETag>&quot;{md5}&quot;</ETag></Contents>")
    name = escape(os.path.basename(folder))
    return ('<?xml version="1.0" encoding="UTF-8"?>\n'
            '<ListBucketResult xmlns="http://s3.amazonaws.com/doc/2006-03-01/">'
            f"<Name>{name}</Name><KeyCount>{len(entries)}</KeyCount><IsTruncated>false</IsTruncated>"
            + "".join(entries) + "</ListBucketResult>").encode()


class Server(ThreadingHTTPServer):
    # socketserver's listen queue of 5 drops connections when many requests arrive at once.
    request_queue_size = 128


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        path = os.path.abspath(os.path.join(ROOT, unquote(url.path).lstrip("/")))
        if path != ROOT and not path.startswith(ROOT + os.sep):
            return self.answer(404, b"not found", "text/plain")
        if parse_qs(url.query).get("list-type") == ["2"] and os.path.isdir(path):
            return self.answer(200, list_bucket(path), "application/xml")
        if not os.path.isfile(path):
            return self.answer(404, b"not found", "text/plain")
        with open(path, "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        # The connection closes after each answer; without this header .NET reuses it for a next request.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("stub-server: " + fmt % args + "\n")


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print(f"http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
