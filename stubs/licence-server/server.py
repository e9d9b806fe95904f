#!/usr/bin/env python3
"""Stand-in for the licence server (a sign-in service that can't be had here).

Listens on 127.0.0.1 and refuses every request with HTTP 403 and one of the error codes the
add-in's sign-in form maps; it never issues a code, a key or a token. Point the add-in at it with
the setting ZENDABEX_LICENSE_SERVER=http://127.0.0.1:PORT/ .

    python3 stubs/licence-server/server.py [PORT]     (default 8765)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refusal(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        try:
            request = json.loads(self.rfile.read(length) or b'{}')
        except ValueError:
            request = {}
        if self.path.rstrip('/').endswith('auth/code'):
            error = 'invalid_key' if request.get('key') else 'invalid_credentials'
        else:
            error = 'invalid_code'
        body = json.dumps({'error': error}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST

    def log_message(self, format, *args):
        sys.stderr.write('licence-server stand-in: ' + (format % args) + '\n')


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = HTTPServer(('127.0.0.1', port), Refusal)
    print('licence-server stand-in listening on http://127.0.0.1:%d/' % port, flush=True)
    server.serve_forever()
