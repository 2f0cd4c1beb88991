#!/usr/bin/env python3
"""Stand-in for the program's website (Support.Site), which can't be had on this machine.

It answers what the program asks of the site, on 127.0.0.1 only:
  GET  /version.json?v=...&lang=...[&portable=1]  the newest release in FOLDER (Support.FetchInfo)
  GET  /download/<file>                            a release file from FOLDER (UpdateWindow)
  POST /api/report                                 a bug report (Support.Send), kept in FOLDER/reports

A release is put in FOLDER as files named by its version:
  <version>.zip     portable: a zip of a folder that holds the program's "Construct PDF.exe"
  <version>.exe     setup
  <version>.txt     its notes: the first line is the short note, the lines after it "what's new"
  <version>.en.txt  the same in English
The newest version (compared in three parts, as the program does) is offered, with the SHA-256 of
each of its files computed at each request. Each report goes to its own folder,
FOLDER/reports/<time>-<n>, with fields.json and its files; a larger one than --max-report bytes is
refused with HTTP 413, as the real site does.

    python3 stubs/website.py FOLDER [--port 8080] [--max-report BYTES]

Then start the program with CPDF_SITE=http://127.0.0.1:<port>. The first line printed is the address.
"""
import argparse
import hashlib
import itertools
import json
import os
import re
import shutil
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

RELEASE = re.compile(r"(\d+(?:\.\d+)*)\.(zip|exe)")
reports = itertools.count(1)


def parts(version):
    """Support.Newer's comparison: three parts, missing ones are 0, the rest ignored."""
    p = version.split(".")
    return tuple(int(x) for x in (p + ["0", "0"])[:3])


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def notes(folder, version, suffix):
    """(short note, what's new) from <version><suffix>.txt, or (None, None)."""
    try:
        with open(os.path.join(folder, version + suffix + ".txt"), encoding="utf-8") as f:
            lines = f.read().strip().splitlines()
    except OSError:
        return None, None
    return (lines or [""])[0], "\n".join(lines[1:])


def listing(folder, site, portable):
    found = {}
    for name in os.listdir(folder):
        m = RELEASE.fullmatch(name)
        if m:
            found.setdefault(m.group(1), {})[m.group(2)] = name
    if not found:
        return None
    version = max(found, key=parts)
    files = found[version]
    info = {"version": version}
    info["notes"], info["whatsnew"] = notes(folder, version, "")
    info["notes_en"], info["whatsnew_en"] = notes(folder, version, ".en")
    link = lambda name: site + "/download/" + quote(name)
    if "zip" in files:
        info["zip_url"] = link(files["zip"])
        info["zip_sha256"] = sha256(os.path.join(folder, files["zip"]))
    if "exe" in files:
        info["setup_url"] = link(files["exe"])
        info["sha256"] = sha256(os.path.join(folder, files["exe"]))
    # The page that the update bar's "Download" opens: the package this copy would take.
    kinds = ["zip", "exe"] if portable else ["exe", "zip"]
    info["url"] = link(files[next(k for k in kinds if k in files)])
    return {k: v for k, v in info.items() if v is not None}


def form(body, content_type):
    """multipart/form-data as Support.Send writes it: ({field: text}, [(file name, bytes)])."""
    boundary = re.search(r'boundary="?([^";]+)"?', content_type).group(1).encode()
    fields, files = {}, []
    for part in body.split(b"--" + boundary)[1:]:
        if part.startswith(b"--"):
            break
        head, _, data = part[2:].partition(b"\r\n\r\n")
        head = head.decode("utf-8", "replace")
        data = data[:-2] if data.endswith(b"\r\n") else data
        name = re.search(r';\s*name="([^"]*)"', head)
        filename = re.search(r';\s*filename="([^"]*)"', head)
        if filename:
            files.append((os.path.basename(filename.group(1)) or "file", data))
        elif name:
            fields[name.group(1)] = data.decode("utf-8", "replace")
    return fields, files


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, body, kind="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        folder = self.server.folder
        if url.path == "/version.json":
            site = "http://" + (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port)
            info = listing(folder, site, "portable" in parse_qs(url.query))
            if info is None:
                return self.answer(404, b"no release in the folder")
            return self.answer(200, json.dumps(info, ensure_ascii=False, indent=1).encode(), "application/json; charset=utf-8")
        name = unquote(url.path[len("/download/"):]) if url.path.startswith("/download/") else ""
        path = os.path.join(folder, name)
        if not RELEASE.fullmatch(name) or not os.path.isfile(path):
            return self.answer(404, b"not found")
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()
        with open(path, "rb") as f:
            shutil.copyfileobj(f, self.wfile)

    def do_POST(self):
        if urlsplit(self.path).path != "/api/report":
            return self.answer(404, b"not found")
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if len(body) > self.server.max_report:
            return self.answer(413, b"report too large")
        fields, files = form(body, self.headers.get("Content-Type", ""))
        where = os.path.join(self.server.folder, "reports", time.strftime("%Y%m%d-%H%M%S-") + str(next(reports)))
        os.makedirs(where)
        with open(os.path.join(where, "fields.json"), "w", encoding="utf-8") as f:
            json.dump(fields, f, ensure_ascii=False, indent=1)
        for name, data in files:
            with open(os.path.join(where, name), "wb") as f:
                f.write(data)
        self.answer(200, b"ok")


def main():
    a = argparse.ArgumentParser(description="Stand-in for the program's website.")
    a.add_argument("folder", help="the folder of releases; reports go to its reports/")
    a.add_argument("--port", type=int, default=8080, help="0 takes a free port")
    a.add_argument("--max-report", type=int, default=20 * 1024 * 1024, help="larger reports get HTTP 413")
    o = a.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", o.port), Site)
    server.folder, server.max_report = os.path.abspath(o.folder), o.max_report
    print("listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
