"""Stand-in for the local bot service that the client starts (the real service cannot be had here).

Standard library only: `serve --host H --port P` listens on H:P, prints a ready line, serves a
plain page at / that shows the WECHAT_ADAPTER mode the client handed on, and runs until killed.
"""
import argparse
import html
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/":
            self.send_error(404)
            return
        adapter = html.escape(os.environ.get("WECHAT_ADAPTER", ""))
        body = ("<!doctype html><meta charset='utf-8'><title>xi_launcher stand-in</title>"
                "<h1>xi_launcher stand-in</h1><p>WECHAT_ADAPTER=" + adapter + "</p>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(prog="xi_launcher")
    sub = parser.add_subparsers(dest="command", required=True)
    serve = sub.add_parser("serve")
    serve.add_argument("--host", default="127.0.0.1")
    serve.add_argument("--port", type=int, default=8000)
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("xi_launcher stand-in ready on http://%s:%d (WECHAT_ADAPTER=%s)"
          % (args.host, args.port, os.environ.get("WECHAT_ADAPTER", "")), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
