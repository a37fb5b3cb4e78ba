#!/usr/bin/env python3
"""Stand-in for the launcher's update server and crash upload endpoint.

    python3 stubs/server.py ROOT --port N --key K

GET serves the files under ROOT (the file list, the client files, the patch zip).
POST /crash takes the multipart form that CrashReporter.SendAsync builds:
key, kind, meta, log and an optional gzipped dump. A wrong key answers 403, a
missing or empty log 400; otherwise the log, the dump (un-gzipped), the kind and
the meta are saved in ROOT/crashes and the answer is 200.
"""
import argparse
import functools
import gzip
import os
from email import message_from_bytes, policy
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    key = ""

    def do_POST(self):
        if self.path != "/crash":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = ("Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")).encode()
        parts = {}
        for part in message_from_bytes(head + body, policy=policy.HTTP).iter_parts():
            name = part.get_param("name", header="content-disposition")
            parts[name] = (part.get_filename(), part.get_payload(decode=True) or b"")
        if parts.get("key", (None, b""))[1].decode() != self.key:
            return self.send_error(403)
        log_name, log = parts.get("log", (None, b""))
        if not log:
            return self.send_error(400)
        out = os.path.join(self.directory, "crashes")
        os.makedirs(out, exist_ok=True)
        log_name = os.path.basename(log_name or "log.txt")
        saved = {log_name: log,
                 log_name + ".kind": parts.get("kind", (None, b""))[1],
                 log_name + ".meta": parts.get("meta", (None, b""))[1]}
        if "dump" in parts:
            dump_name, dump = parts["dump"]
            saved[os.path.basename(dump_name or "dump.gz")[:-3]] = gzip.decompress(dump)
        for name, data in saved.items():
            with open(os.path.join(out, name), "wb") as f:
                f.write(data)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


def main():
    args = argparse.ArgumentParser()
    args.add_argument("root")
    args.add_argument("--port", type=int, default=8080)
    args.add_argument("--key", default="")
    a = args.parse_args()
    Handler.key = a.key
    handler = functools.partial(Handler, directory=os.path.abspath(a.root))
    ThreadingHTTPServer(("127.0.0.1", a.port), handler).serve_forever()


if __name__ == "__main__":
    main()
