#!/usr/bin/env python3
"""Stand-in for the release server: publishes a signed release from a version number into a
folder and serves that folder over HTTPS on localhost.

  release-server.py publish VERSION FOLDER PORT   builds the engine stand-in (generalszh.cs) as
      VERSION, packs it with blank data files, and writes release.json and release.json.sig
      (RSA PKCS#1 v1.5 over SHA-256 with release-key.pem) whose URLs point at https://localhost:PORT/
  release-server.py serve FOLDER PORT             serves FOLDER at https://localhost:PORT/ with the
      self-signed certificate localhost.crt
"""
import functools, hashlib, http.server, json, os, ssl, subprocess, sys, tempfile, zipfile

STUBS = os.path.dirname(os.path.abspath(__file__))


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def publish(version, folder, port):
    os.makedirs(folder, exist_ok=True)
    base = "https://localhost:%s/" % port
    engine = os.path.join(folder, "generalszh-%s.exe" % version)
    package = os.path.join(folder, "client-%s.zip" % version)
    with tempfile.TemporaryDirectory() as temporary:
        stamp = os.path.join(temporary, "Version.cs")
        with open(stamp, "w") as f:
            f.write('[assembly: System.Reflection.AssemblyInformationalVersion("%s")]\n' % version)
        subprocess.run(["mcs", "-nologo", "-out:" + engine, os.path.join(STUBS, "generalszh.cs"), stamp], check=True)
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.write(engine, "generalszh.exe")
        for name in ("MapsZH.big", "TexturesZH.big", "INIZH.big", "ZH_Generals/INI.big"):
            archive.writestr(name, b"")
        unpacked = sum(entry.file_size for entry in archive.infolist())
    with open(engine, "rb") as f:
        commit = hashlib.sha1(f.read()).hexdigest()
    release = {"schema": 1, "platform": "windows-x86", "version": version,
               "engineUrl": base + os.path.basename(engine), "sha256": sha256(engine), "bytes": os.path.getsize(engine),
               "sourceCommit": commit, "packageUrl": base + os.path.basename(package), "packageSha256": sha256(package),
               "packageBytes": os.path.getsize(package), "unpackedBytes": unpacked}
    manifest = os.path.join(folder, "release.json")
    with open(manifest, "w") as f:
        json.dump(release, f, indent=1)
    subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(STUBS, "release-key.pem"),
                    "-out", manifest + ".sig", manifest], check=True)


def serve(folder, port):
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(("localhost", int(port)), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STUBS, "localhost.crt"), os.path.join(STUBS, "localhost.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("https://localhost:%s/release.json" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    if len(sys.argv) == 5 and sys.argv[1] == "publish":
        publish(*sys.argv[2:])
    elif len(sys.argv) == 4 and sys.argv[1] == "serve":
        serve(*sys.argv[2:])
    else:
        sys.exit(__doc__)
