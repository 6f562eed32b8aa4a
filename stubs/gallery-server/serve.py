#!/usr/bin/env python3
"""Stand-in for the shared preset gallery's server (the real one cannot be had here).

Serves site/ as static files on 127.0.0.1: index.json, presets/<id>/preset.json and
presets/<id>/images/*.webp. The presets were made with the app's own export; the entry
"car-audio" lists the SHA-256 of its file as it was before it was changed, so the app
must refuse it. Point the app at it with PELRITOR_GALLERY_SERVER=http://127.0.0.1:<port>/.

    python3 serve.py [port]        (default 8787)
"""
import functools
import http.server
import os
import sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
site = os.path.join(os.path.dirname(os.path.abspath(__file__)), "site")
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
    print(f"gallery stand-in on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
