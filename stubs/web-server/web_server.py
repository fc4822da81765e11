#!/usr/bin/env python3
"""Stand-in for the export web server that the program verifies and uploads studies to.

It checks HTTP Basic auth (--user / --password, as the program's webServerID and
webServerPassword send them) on every request and keeps uploads as files under --root.
Plain HTTP by default, HTTPS with --cert and --key. The program adds "https://" to a URL
without a scheme, so for plain HTTP set its URL to http://127.0.0.1:8443/.

  HEAD /<any path>          200 with right credentials, else 401 + WWW-Authenticate
                            (the setup window's Verify: WebServerSetupWindow.xaml.cs IsValidURL)
  PUT  /<folder>/<file>     stores the body as <root>/<folder>/<file>, 201
  POST /<folder>/           multipart/form-data: stores the part with a filename as
                            <root>/<folder>/<filename>, 201
  GET  /<folder>/<file>     the stored file, 404 if there is none

A path part ".." gets 400. One line per request goes to stdout. SIGTERM or Ctrl-C stops it.

    python3 web_server.py --port 8443 --root /tmp/webroot --user ID --password PW
"""
import argparse
import base64
import email.parser
import email.policy
import mimetypes
import os
import signal
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ExportWebServerStandIn/1.0"

    def reply(self, code, body=b"", content_type="text/plain; charset=utf-8", headers=()):
        if isinstance(body, str):
            body = (body + "\n").encode("utf-8")
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        if code == 401:
            self.send_header("WWW-Authenticate", 'Basic realm="export"')
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        if self.close_connection:
            self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def authorized(self):
        scheme, _, value = (self.headers.get("Authorization") or "").partition(" ")
        if scheme.lower() != "basic":
            return False
        try:
            given = base64.b64decode(value.strip(), validate=True)
        except ValueError:
            return False
        return given == ("%s:%s" % (self.server.user, self.server.password)).encode("utf-8")

    def refuse(self):
        # The body of a refused upload is not read, so the connection cannot be reused.
        self.close_connection = True
        self.reply(401, "unauthorized")

    def handle_expect_100(self):
        # Answer 401 before the client sends the body of an upload with wrong credentials.
        if not self.authorized():
            self.refuse()
            return False
        return super().handle_expect_100()

    def target(self):
        """The file path under root named by the request path, or None when a part is '..'."""
        parts = [p for p in unquote(urlsplit(self.path).path).split("/") if p not in ("", ".")]
        if ".." in parts or any("\0" in p for p in parts):
            return None
        return os.path.join(self.server.root, *parts)

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def store(self, path, data):
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(data)
        self.stored = "%s (%d bytes)" % (os.path.relpath(path, self.server.root), len(data))
        location = "/" + os.path.relpath(path, self.server.root).replace(os.sep, "/")
        self.reply(201, "stored " + location, headers=[("Location", location)])

    def do_HEAD(self):
        if not self.authorized():
            return self.refuse()
        path = self.target()
        size = os.path.getsize(path) if path and os.path.isfile(path) else 0
        self.send_response(200)
        self.send_header("Content-Length", str(size))
        self.end_headers()

    def do_GET(self):
        if not self.authorized():
            return self.refuse()
        path = self.target()
        if path is None:
            return self.reply(400, "bad path")
        if not os.path.isfile(path):
            return self.reply(404, "not found")
        with open(path, "rb") as f:
            data = f.read()
        self.reply(200, data, mimetypes.guess_type(path)[0] or "application/octet-stream")

    def do_PUT(self):
        if not self.authorized():
            return self.refuse()
        path = self.target()
        if path is None or path == self.server.root or urlsplit(self.path).path.endswith("/"):
            self.close_connection = True
            return self.reply(400, "bad path: PUT /<folder>/<file name>")
        self.store(path, self.read_body())

    def do_POST(self):
        if not self.authorized():
            return self.refuse()
        folder = self.target()
        content_type = self.headers.get("Content-Type") or ""
        if folder is None or not content_type.lower().startswith("multipart/form-data"):
            self.close_connection = True
            return self.reply(400, "bad path or not multipart/form-data")
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + self.read_body())
        for part in message.iter_parts() if message.is_multipart() else ():
            name = part.get_filename()
            if name:
                # A name may carry a client path; keep only its last part.
                parts = name.replace("\\", "/").split("/")
                name = parts[-1]
                if ".." in parts or name in ("", "."):
                    return self.reply(400, "bad file name")
                return self.store(os.path.join(folder, name), part.get_payload(decode=True) or b"")
        self.reply(400, "no file part in the form")

    def log_request(self, code="-", size="-"):
        print('%s %s "%s" %s %s' % (self.log_date_time_string(), self.client_address[0],
                                    self.requestline, code, self.__dict__.pop("stored", "")),
              flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--root", required=True, help="folder the uploads are stored under")
    parser.add_argument("--user", required=True, help="Basic auth ID (the program's webServerID)")
    parser.add_argument("--password", required=True, help="Basic auth password")
    parser.add_argument("--cert", help="PEM certificate: serve HTTPS (with --key)")
    parser.add_argument("--key", help="PEM private key for --cert")
    args = parser.parse_args()
    if bool(args.cert) != bool(args.key):
        parser.error("--cert and --key go together")

    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    server.root = os.path.abspath(args.root)
    server.user, server.password = args.user, args.password
    os.makedirs(server.root, exist_ok=True)
    scheme = "http"
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        scheme = "https"

    def stop(signum, frame):
        raise KeyboardInterrupt
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("serving %s://%s:%d/ root %s" % (scheme, args.host, server.server_address[1], server.root),
          flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        print("stopped", flush=True)


if __name__ == "__main__":
    main()
