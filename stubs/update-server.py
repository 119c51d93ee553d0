#!/usr/bin/env python3
"""Stand-in for the launcher's update server (not the maker's server).

From a release folder holding launcher.exe, 7z.exe, 7z.dll, app/ and resources/ it packs app.7z and
client-resources.7z.001 with Debian's 7z, writes manifest.json and signs it into manifest.sig with
openssl, prints the launcher's three settings as shell exports, then serves
https://127.0.0.1:PORT/update/NAME: GET whole (200) or one "Range: bytes=a-b" (206), and HEAD.
The TLS and signing keys are made once and kept in RELEASE/.keys.
"""
import argparse, base64, hashlib, http.server, json, os, re, shlex, ssl, subprocess, sys

BUILD = 2026121401  # ReleaseInfo.Build
BLOCK = 16777216  # ReleaseFile.Block
FILES = ["launcher.exe", "7z.exe", "7z.dll", "app.7z", "client-resources.7z.001"]
SERVED = FILES + ["manifest.json", "manifest.sig"]


def sha256(path, start=0, size=None):
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        f.seek(start)
        left = os.path.getsize(path) - start
        left = left if size is None else min(size, left)
        while left > 0:
            data = f.read(min(left, 1 << 20))
            digest.update(data)
            left -= len(data)
    return digest.hexdigest()


def entry(path, name):
    return {"name": name, "bytes": os.path.getsize(path), "sha256": sha256(path)}


def prepare(release, build, launcher):
    keys = os.path.join(release, ".keys")
    os.makedirs(keys, exist_ok=True)
    tls, sign = os.path.join(keys, "tls"), os.path.join(keys, "sign.pem")
    run = lambda *args, cwd=release: subprocess.run(args, cwd=cwd, check=True, stdout=subprocess.DEVNULL)
    if not os.path.exists(tls + ".crt"):
        run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=127.0.0.1",
            "-keyout", tls + ".key", "-out", tls + ".crt")
    if not os.path.exists(sign):
        run("openssl", "genrsa", "-out", sign, "2048")
    for archive, source, cwd in (("app.7z", ".", "app"), ("client-resources.7z.001", "resources", ".")):
        target = os.path.join(release, archive)
        if os.path.exists(target):
            os.remove(target)
        run("7z", "a", "-t7z", target, source, cwd=os.path.join(release, cwd))
    files = [entry(os.path.join(release, name), name) for name in FILES]
    resources = os.path.join(release, FILES[-1])
    files[-1]["chunks"] = [sha256(resources, at, BLOCK) for at in range(0, files[-1]["bytes"], BLOCK)]
    app = os.path.join(release, "app")
    patch = [entry(os.path.join(top, name), os.path.relpath(os.path.join(top, name), app).replace(os.sep, "/"))
             for top, _, names in os.walk(app) for name in sorted(names)]
    manifest = {"product": "FufuPC", "build": build, "launcher": launcher, "files": files, "patch": patch}
    with open(os.path.join(release, "manifest.json"), "w") as f:
        json.dump(manifest, f, indent=1)
    run("openssl", "dgst", "-sha256", "-sign", sign, "-out", "manifest.sig", "manifest.json")
    modulus = subprocess.run(["openssl", "rsa", "-in", sign, "-noout", "-modulus"], check=True,
                             capture_output=True, text=True).stdout.strip().split("=", 1)[1]
    key = ("<RSAKeyValue><Modulus>%s</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
           % base64.b64encode(bytes.fromhex(modulus)).decode())
    with open(tls + ".crt") as f:
        pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert(f.read())).hexdigest()
    return tls, pin, key


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_HEAD(self):
        self.answer(False)

    def do_GET(self):
        self.answer(True)

    def answer(self, body):
        match = re.fullmatch(r"/update/([^/]+)", self.path)
        path = os.path.join(self.server.release, match.group(1)) if match and match.group(1) in SERVED else None
        if path is None or not os.path.isfile(path):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        total = os.path.getsize(path)
        start, end = 0, total - 1
        wanted = self.headers.get("Range")
        if wanted:
            span = re.fullmatch(r"bytes=(\d+)-(\d+)", wanted)
            if not span or int(span.group(1)) > int(span.group(2)) or int(span.group(2)) >= total:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % total)
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            start, end = int(span.group(1)), int(span.group(2))
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, total))
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        if body:
            with open(path, "rb") as f:
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    data = f.read(min(left, 1 << 16))
                    self.wfile.write(data)
                    left -= len(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("release")
    parser.add_argument("--port", type=int, default=0, help="0 picks a free port")
    parser.add_argument("--build", type=int, default=BUILD)
    parser.add_argument("--launcher", type=int, default=None, help="launcher build, default --build")
    options = parser.parse_args()
    release = os.path.abspath(options.release)
    tls, pin, key = prepare(release, options.build, options.launcher or options.build)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.release = release
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(tls + ".crt", tls + ".key")
    server.socket = context.wrap_socket(server.socket, server_side=True)
    for name, value in (("FUFU_UPDATE_HOSTS", "127.0.0.1:%d" % server.server_address[1]),
                        ("FUFU_UPDATE_PIN", pin), ("FUFU_UPDATE_KEY", key)):
        print("export %s=%s" % (name, shlex.quote(value)))
    sys.stdout.flush()
    server.serve_forever()


if __name__ == "__main__":
    main()
