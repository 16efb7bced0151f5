#!/usr/bin/env python3
# Stands in for the Belteto server on 127.0.0.1: GET .../komunikaty serves the notices document
# from a data file (default stubs/komunikaty.json), POST .../zgloszenie takes a problem report
# (opis, email, wariant, dane), prints it and appends it to a file outside the repo.
# Usage: python3 stubs/serwer.py [port] [notices file]; port 0 picks a free one. The address is
# printed first. Env: BELTETO_PORT (default 8765), BELTETO_ZGLOSZENIA (default /tmp/belteto-zgloszenia.txt).
import os, sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get('BELTETO_PORT', 8765))
dokument = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'komunikaty.json')
plik = os.environ.get('BELTETO_ZGLOSZENIA', '/tmp/belteto-zgloszenia.txt')


class Obsluga(BaseHTTPRequestHandler):
    def odpowiedz(self, kod, tresc, typ='text/plain'):
        b = tresc.encode('utf-8')
        self.send_response(kod)
        self.send_header('Content-Type', typ + '; charset=utf-8')
        self.send_header('Content-Length', str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        if not self.path.endswith('/komunikaty'):
            return self.odpowiedz(404, 'not found')
        with open(dokument, encoding='utf-8') as f:
            self.odpowiedz(200, f.read(), 'application/json')

    def do_POST(self):
        if not self.path.endswith('/zgloszenie'):
            return self.odpowiedz(404, 'not found')
        pola = parse_qs(self.rfile.read(int(self.headers['Content-Length'])).decode('utf-8'), keep_blank_values=True)
        wpis = '=== zgloszenie %s\n' % datetime.now().isoformat(timespec='seconds')
        wpis += ''.join('%s: %s\n' % (k, pola.get(k, [''])[0]) for k in ('wariant', 'email', 'opis', 'dane'))
        print(wpis, flush=True)
        with open(plik, 'a', encoding='utf-8') as f:
            f.write(wpis + '\n')
        self.odpowiedz(200, 'ok')


serwer = ThreadingHTTPServer(('127.0.0.1', port), Obsluga)
print('http://127.0.0.1:%d/' % serwer.server_port, flush=True)
serwer.serve_forever()
