#!/usr/bin/env python3
# Stand-in for the real MirScriptEditor update service, for local testing only. Never deploy it:
# its private key (stubs/update_key.json) is in the repository. Standard library only.
#   python3 stubs/update_server.py --genkey    once: writes stubs/update_key.json, src/UpdatePublicKey.xml
#   python3 stubs/update_server.py EXE (--notes TEXT | --notes-file F) [--version-bump [N]] [--port 8765]
# Serves GET /editor/latest.json (the path of UpdateDialog.ManifestAddress) and the ZIP it names,
# http://127.0.0.1:PORT/editor/MirScriptEditor-VERSION.zip, both computed at start from EXE: the ZIP
# holds EXE alone as "渣渣辉编辑器.exe"; the version is EXE's assembly version (CLI metadata Assembly
# row, what AssemblyName.GetAssemblyName reads); --version-bump N adds N to its revision, patched
# into the served EXE so ValidateStaged still finds EXE version == manifest version. The signature
# is RSA PKCS#1 v1.5 / SHA-256 over UTF-8 "MirScriptEditor/update/v1\n" + version + "\n" + url +
# "\n" + SHA256 (upper-case hex) + "\n" + notes, as UpdatePackage.IsTrusted verifies it.
import argparse, base64, datetime, hashlib, http.server, io, json, math, os, pathlib, secrets, struct, sys
import zipfile
from urllib.parse import urlsplit

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
KEY_FILE = os.path.join(ROOT, "stubs", "update_key.json")
PUBLIC_XML = os.path.join(ROOT, "src", "UpdatePublicKey.xml")
MANIFEST_PATH = "/editor/latest.json"
ZIP_ENTRY = "渣渣辉编辑器.exe"
SIGNED_TAG = "MirScriptEditor/update/v1"
SHA256_DIGEST_INFO = bytes.fromhex("3031300d060960864801650304020105000420")
MAX_ZIP, MAX_PAYLOAD, MAX_MANIFEST, MAX_NOTES = 64 << 20, 128 << 20, 32768, 4000

# ---- RSA key (pure Python) ----------------------------------------------------------------------
SMALL_PRIMES = [p for p in range(3, 2000) if all(p % q for q in range(2, int(p ** 0.5) + 1))]

def probable_prime(n, rounds=40):
    if any(n % p == 0 for p in SMALL_PRIMES):
        return n in SMALL_PRIMES
    s = ((n - 1) & (1 - n)).bit_length() - 1  # n - 1 = d * 2**s with d odd
    d = (n - 1) >> s
    for _ in range(rounds):  # Miller-Rabin with random bases
        x = pow(2 + secrets.randbelow(n - 3), d, n)
        if x in (1, n - 1):
            continue
        for _ in range(s - 1):
            x = pow(x, 2, n)
            if x == n - 1:
                break
        else:
            return False
    return True

def random_prime(bits, e):
    while True:  # the top two bits set make p*q exactly 2*bits long
        c = secrets.randbits(bits) | (3 << (bits - 2)) | 1
        if math.gcd(e, c - 1) == 1 and probable_prime(c):
            return c

def generate_key(bits=2048, e=65537):
    while True:
        p, q = random_prime(bits // 2, e), random_prime(bits // 2, e)
        n = p * q
        if p != q and n.bit_length() == bits:
            d = pow(e, -1, math.lcm(p - 1, q - 1))
            return {"n": n, "e": e, "d": d, "p": p, "q": q}

def b64int(value):
    return base64.b64encode(value.to_bytes((value.bit_length() + 7) // 8, "big")).decode("ascii")

def public_xml(key):
    # .NET RSA.ToXmlString(false) form; UpdatePackage.IsTrusted wants exactly these two children.
    return "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>\n" % (
        b64int(key["n"]), b64int(key["e"]))

def load_key():
    if not os.path.exists(KEY_FILE):
        sys.exit("update_server: no %s; make one with --genkey" % KEY_FILE)
    with open(KEY_FILE, encoding="utf-8") as f:
        key = {k: int(v, 16) for k, v in json.load(f).items() if k in ("n", "e", "d", "p", "q")}
    if key["n"] != key["p"] * key["q"] or pow(pow(2, key["e"], key["n"]), key["d"], key["n"]) != 2:
        sys.exit("update_server: %s is not a consistent RSA key" % KEY_FILE)
    if not os.path.exists(PUBLIC_XML) or pathlib.Path(PUBLIC_XML).read_text("utf-8") != public_xml(key):
        print("update_server: warning: %s does not hold this key's public half; the editor will "
              "not trust these manifests" % PUBLIC_XML, file=sys.stderr)
    return key

def sign(key, data):
    k = (key["n"].bit_length() + 7) // 8
    t = SHA256_DIGEST_INFO + hashlib.sha256(data).digest()
    em = int.from_bytes(b"\x00\x01" + b"\xff" * (k - len(t) - 3) + b"\x00" + t, "big")
    s = pow(em, key["d"], key["n"])
    assert pow(s, key["e"], key["n"]) == em
    return s.to_bytes(k, "big")

# ---- Assembly version from the PE / CLI metadata ------------------------------------------------
# Columns of metadata tables 0x00-0x1F, which precede Assembly (0x20): a number is a fixed width in
# bytes, "S"/"G"/"B" a heap index, "#N" an index into table N, any other name a coded index.
CODED = {"TypeDefOrRef": (2, [2, 1, 0x1B]), "HasConstant": (2, [4, 8, 0x17]),
         "HasCustomAttribute": (5, [6, 4, 1, 2, 8, 9, 0xA, 0, 0xE, 0x17, 0x14, 0x11, 0x1A, 0x1B,
                                    0x20, 0x23, 0x26, 0x27, 0x28, 0x2A, 0x2C, 0x2B]),
         "HasFieldMarshal": (1, [4, 8]), "HasDeclSecurity": (2, [2, 6, 0x20]),
         "MemberRefParent": (3, [2, 1, 0x1A, 6, 0x1B]), "HasSemantics": (1, [0x14, 0x17]),
         "MethodDefOrRef": (1, [6, 0xA]), "MemberForwarded": (1, [4, 6]),
         "CustomAttributeType": (3, [6, 0xA]), "ResolutionScope": (2, [0, 0x1A, 0x23, 1])}
TABLES = ["2 S G G G", "ResolutionScope S S", "4 S S TypeDefOrRef #4 #6", "#4", "2 S B", "#6",
          "4 2 2 S B #8", "#8", "2 2 S", "#2 TypeDefOrRef", "MemberRefParent S B", "2 HasConstant B",
          "HasCustomAttribute CustomAttributeType B", "HasFieldMarshal B", "2 HasDeclSecurity B",
          "2 4 #2", "4 #4", "B", "#2 #14", "#14", "2 S TypeDefOrRef", "#2 #17", "#17", "2 S B",
          "2 #6 HasSemantics", "#2 MethodDefOrRef MethodDefOrRef", "S", "B",
          "2 MemberForwarded S #1A", "4 #4", "4 4", "4"]

def assembly_version_offset(pe):
    """File offset of the Assembly row's MajorVersion (four little-endian uint16 follow)."""
    u16 = lambda o: struct.unpack_from("<H", pe, o)[0]
    u32 = lambda o: struct.unpack_from("<I", pe, o)[0]
    if pe[:2] != b"MZ" or pe[u32(0x3C):u32(0x3C) + 4] != b"PE\0\0":
        raise ValueError("not a PE file")
    coff = u32(0x3C) + 4
    opt = coff + 20
    dirs = opt + {0x10B: 96, 0x20B: 112}[u16(opt)]
    sections = [struct.unpack_from("<4I", pe, opt + u16(coff + 16) + 40 * i + 8)
                for i in range(u16(coff + 2))]
    def at(rva):
        for vsize, va, rawsize, raw in sections:
            if va <= rva < va + max(vsize, rawsize):
                return raw + rva - va
        raise ValueError("RVA outside the sections")
    if u32(dirs + 14 * 8) == 0:
        raise ValueError("no CLI header: not a .NET assembly")
    meta = at(u32(at(u32(dirs + 14 * 8)) + 8))
    if pe[meta:meta + 4] != b"BSJB":
        raise ValueError("no CLI metadata")
    pos = meta + 16 + u32(meta + 12) + 4  # after the version text, flags and stream count
    streams = {}
    for _ in range(u16(pos - 2)):
        end = pe.index(b"\0", pos + 8)
        streams[pe[pos + 8:end].decode("ascii")] = meta + u32(pos)
        pos = pos + 8 + (end - pos - 8 + 4) // 4 * 4
    tables = streams.get("#~", streams.get("#-"))
    heaps, valid = pe[tables + 6], struct.unpack_from("<Q", pe, tables + 8)[0]
    rows, pos = [0] * 64, tables + 24
    for i in range(64):
        if valid >> i & 1:
            rows[i], pos = u32(pos), pos + 4
    if heaps & 0x40:
        pos += 4
    if not rows[0x20]:
        raise ValueError("no Assembly row: a module, not an assembly")
    def width(col):
        if col.isdigit():
            return int(col)
        if col in "SGB":
            return 4 if heaps & {"S": 1, "G": 2, "B": 4}[col] else 2
        if col[0] == "#":
            return 2 if rows[int(col[1:], 16)] < 0x10000 else 4
        bits, targets = CODED[col]
        return 2 if max(rows[t] for t in targets) < 1 << (16 - bits) else 4
    for i, spec in enumerate(TABLES):
        pos += rows[i] * sum(width(c) for c in spec.split())
    return pos + 4  # after HashAlgId

def exe_version(pe):
    return struct.unpack_from("<4H", pe, assembly_version_offset(pe))

# ---- package, manifest, server ------------------------------------------------------------------
def build(exe_path, notes, bump, port, key, tamper):
    with open(exe_path, "rb") as f:
        pe = bytearray(f.read())
    if not 0 < len(pe) <= MAX_PAYLOAD:
        sys.exit("update_server: the EXE must hold 1 byte to 128 MiB")
    try:
        version = list(exe_version(pe))
    except (ValueError, KeyError, IndexError, struct.error) as e:
        sys.exit("update_server: cannot read an assembly version from %s: %s" % (exe_path, e))
    if bump:
        version[3] += bump
        if version[3] > 0xFFFF:
            sys.exit("update_server: --version-bump overflows the revision part (max 65535)")
        struct.pack_into("<4H", pe, assembly_version_offset(pe), *version)
    version_text = ".".join(map(str, version))
    entry = zipfile.ZipInfo(ZIP_ENTRY, datetime.datetime.now().timetuple()[:6])
    entry.external_attr, entry.compress_type = 0o100644 << 16, zipfile.ZIP_DEFLATED  # regular file
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        archive.writestr(entry, bytes(pe))
    package = buffer.getvalue()
    if len(package) > MAX_ZIP:
        sys.exit("update_server: the ZIP exceeds 64 MiB")
    sha = hashlib.sha256(package).hexdigest().upper()
    url = "http://127.0.0.1:%d/editor/MirScriptEditor-%s.zip" % (port, version_text)
    signed = "\n".join([SIGNED_TAG, version_text, url, sha, notes]).encode("utf-8")
    signature = bytearray(sign(key, signed))
    if tamper == "signature":
        signature[-1] ^= 1
    elif tamper == "zip":  # one byte of the compressed EXE, so only the SHA-256 check can notice
        middle = len(package) // 2
        package = package[:middle] + bytes([package[middle] ^ 1]) + package[middle + 1:]
    manifest = json.dumps({"version": version_text, "url": url, "sha256": sha, "notes": notes,
                           "signature": base64.b64encode(signature).decode("ascii")},
                          ensure_ascii=False, indent=2).encode("utf-8")
    if len(manifest) > MAX_MANIFEST:
        sys.exit("update_server: the manifest exceeds 32 KB; shorten the notes")
    routes = {MANIFEST_PATH: ("application/json; charset=utf-8", manifest),
              urlsplit(url).path: ("application/zip", package)}
    return version_text, url, sha, routes

def main():
    ap = argparse.ArgumentParser(description="Local stand-in for the MirScriptEditor update service.")
    ap.add_argument("exe", nargs="?", help="a built MirScriptEditor.exe (any .NET exe works)")
    ap.add_argument("--notes", help="release notes shown by the update dialog")
    ap.add_argument("--notes-file", help="read the release notes from this UTF-8 file")
    ap.add_argument("--version-bump", type=int, nargs="?", const=1, default=0, metavar="N",
                    help="serve the EXE with N (default 1) added to its revision number")
    ap.add_argument("--port", type=int, default=8765, help="port on 127.0.0.1 (0 picks a free one)")
    ap.add_argument("--tamper", choices=["signature", "zip"],
                    help="for negative tests: serve a broken signature, or a ZIP that misses the hash")
    ap.add_argument("--genkey", action="store_true", help="make a new 2048-bit key pair and exit")
    ap.add_argument("--force", action="store_true", help="let --genkey replace an existing key")
    args = ap.parse_args()
    if args.genkey:
        if os.path.exists(KEY_FILE) and not args.force:
            sys.exit("update_server: %s exists; add --force to replace it" % KEY_FILE)
        key = generate_key()
        with open(KEY_FILE, "w", encoding="utf-8") as f:
            json.dump(dict({k: "%x" % v for k, v in key.items()},
                           comment="stand-in key for local tests of the update code only"), f, indent=1)
        with open(PUBLIC_XML, "w", encoding="utf-8", newline="\n") as f:
            f.write(public_xml(key))
        print("wrote", KEY_FILE, "and", PUBLIC_XML)
        return
    if not args.exe or (args.notes is None) == (args.notes_file is None):
        ap.error("give EXE and exactly one of --notes / --notes-file")
    notes = args.notes
    if args.notes_file:
        with open(args.notes_file, encoding="utf-8-sig") as f:
            notes = f.read().strip()
    # The dialog shows the notes in a Windows TextBox, which needs CRLF line breaks.
    notes = notes.replace("\r\n", "\n").replace("\n", "\r\n")
    if len(notes.encode("utf-16-le")) // 2 > MAX_NOTES:
        sys.exit("update_server: the notes exceed 4000 UTF-16 characters")
    key = load_key()
    routes = {}

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            kind, data = routes.get(urlsplit(self.path).path, ("text/plain", None))
            self.send_response(200 if data else 404)
            data = data or b"not found\n"
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            self.send_header("Cache-Control", "no-store")
            self.end_headers()
            self.wfile.write(data)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    version, url, sha, built = build(args.exe, notes, args.version_bump, server.server_address[1],
                                     key, args.tamper)
    routes.update(built)
    print("serving version %s\n  manifest http://127.0.0.1:%d%s\n  package  %s\n  sha256   %s%s"
          % (version, server.server_address[1], MANIFEST_PATH, url, sha,
             "\n  TAMPERED: " + args.tamper if args.tamper else ""), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:  # Ctrl+C ends it quietly
        pass

if __name__ == "__main__":
    main()
