#!/usr/bin/env python3
"""Packs a folder onto the built setup program, the layout SetupPayload.Open reads:

    <program> <LZMA segments> <manifest JSON> <marker 16 B> <offset 8 B> <length 8 B>
    <manifest length 8 B> <SHA-256 of the manifest 32 B>

usage: pack-setup.py SETUP_PROGRAM FOLDER OUTPUT [--version 1.2.3] [--segments 4]
OUTPUT has to sit beside the built Pelritor.Setup.dll when SETUP_PROGRAM is the apphost.
"""
import argparse, base64, hashlib, json, lzma, os, shutil, struct

MARKER = b"PELRITOR-PAYLOAD"
LC, LP, PB, DICT = 3, 0, 2, 1 << 24


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("setup"); ap.add_argument("folder"); ap.add_argument("output")
    ap.add_argument("--version", default="1.0.0"); ap.add_argument("--segments", type=int, default=4)
    a = ap.parse_args()

    paths = sorted(os.path.relpath(os.path.join(d, f), a.folder).replace(os.sep, "/")
                   for d, _, fs in os.walk(a.folder) for f in fs)
    if not paths:
        raise SystemExit("nothing to pack in " + a.folder)
    sizes = [os.path.getsize(os.path.join(a.folder, p)) for p in paths]
    # Files go into segments of about equal size, in order; each segment is one raw LZMA stream.
    share = max(1, sum(sizes) // max(1, a.segments) + 1)
    groups, filled = [[]], 0
    for i, size in enumerate(sizes):
        if filled >= share and len(groups) < a.segments:
            groups.append([]); filled = 0
        groups[-1].append(i); filled += size

    files, segments, archive = [], [], bytearray()
    for n, group in enumerate(groups):
        data = bytearray()
        for i in group:
            with open(os.path.join(a.folder, paths[i]), "rb") as f:
                body = f.read()
            data += body
            files.append({"path": paths[i], "size": len(body), "sha256": hashlib.sha256(body).hexdigest(), "segment": n})
        packed = lzma.compress(bytes(data), format=lzma.FORMAT_RAW,
                               filters=[{"id": lzma.FILTER_LZMA1, "dict_size": DICT, "lc": LC, "lp": LP, "pb": PB}])
        segments.append(len(packed)); archive += packed

    properties = bytes([(PB * 5 + LP) * 9 + LC]) + struct.pack("<I", DICT)
    manifest = json.dumps({
        "format": 1, "compression": "lzma", "version": a.version, "files": files, "segments": segments,
        "lzmaProperties": base64.b64encode(properties).decode(),
        "compressedSha256": hashlib.sha256(archive).hexdigest(), "engines": [], "engineMarker": "",
    }).encode()

    if os.path.abspath(a.setup) != os.path.abspath(a.output):
        shutil.copyfile(a.setup, a.output)
        shutil.copymode(a.setup, a.output)
    offset = os.path.getsize(a.output)
    with open(a.output, "ab") as out:
        out.write(archive); out.write(manifest)
        out.write(MARKER + struct.pack("<qqq", offset, len(archive), len(manifest)) + hashlib.sha256(manifest).digest())
    print(f"{a.output}: {len(files)} files in {len(segments)} segments, {len(archive)} bytes packed, version {a.version}")


if __name__ == "__main__":
    main()
