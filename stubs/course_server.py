#!/usr/bin/env python3
# Stand-in for the course platform's servers (NormeRoRoom and CosCenter services, version
# services, file downloads, QR sign-in, licence service), on this machine only. It is an HTTP
# proxy endpoint: the program reaches it through http_proxy / https_proxy, an http URL arrives as
# "GET http://host/path?query", an https URL as "CONNECT host:443" followed by TLS with the
# certificate given on the command line. Every answer is computed from the request and the data
# files in stubs/data/. QR sign-in is a plain stand-in: GET /scan on this port confirms the newest
# uuid, GET /expire ages every uuid past its two minutes. The licence service always refuses.
import argparse
import http.server
import io
import json
import os
import socketserver
import ssl
import threading
import time
import uuid as uuidlib
import zipfile
from urllib.parse import urlsplit, parse_qs, unquote

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
XOR_KEY = bytes([0x5A, 0xC3, 0x1E, 0x97, 0x6B, 0x20, 0xF4, 0x8D, 0x3C, 0xB1, 0x72, 0x09, 0xE6, 0x4F, 0xD8, 0x15])
QR_LIFETIME = 120

qr_lock = threading.Lock()
qr_codes = {}  # uuid -> {"issued": time, "confirmed": bool}


def load(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as f:
        return json.load(f)


def dumps(obj):
    # Compact separators: the sign-in reads "uuid":"..." with a regular expression.
    return json.dumps(obj, ensure_ascii=False, separators=(",", ":"))


def xor_coded(data):
    key = XOR_KEY
    return bytes(b ^ key[i % len(key)] for i, b in enumerate(data))


def in_range(day, date_from, date_to):
    if not day:
        return False
    return (not date_from or day >= date_from) and (not date_to or day <= date_to)


# ---------------------------------------------------------------- NormeRoRoom CosClass.aspx
def halls():
    return load("normero.json")["halls"]


def hall_by_id(course_id):
    return next((h for h in halls() if h["ID"] == course_id), None)


def hall_list(hs):
    return {"ret": "1", "data": [{"ID": h["ID"], "CourseName": h["CourseName"], "CourseNum": h["CourseNum"]} for h in hs]}


def cos_class(q):
    method = q.get("method", "")
    if method == "getMyCreateClassCourse":
        mine = [h for h in halls() if not h.get("platform") and h["cosNum"] == q.get("cosNum") and h["createStaff"] == q.get("staffID")]
        return hall_list(mine)
    if method == "getPlatformClassCourse":
        return hall_list([h for h in halls() if h.get("platform")])
    if method == "getCalendarType":
        hall = hall_by_id(q.get("courseID", ""))
        kind = q.get("type", "")
        linked = q.get("isLinkDate", "")
        types = [] if hall is None else hall["types"]
        return [{"TypeId": t["TypeId"], "TypeName": t["TypeName"]} for t in types
                if t["type"] == kind and (linked == "" or t["isLinkDate"] == linked)]
    if method == "getCalendarByCourseID":
        hall = hall_by_id(q.get("courseID", ""))
        undated = q.get("fromWF") == "1"
        result = []
        for c in ([] if hall is None else hall["calendars"]):
            if q.get("typeID") and c["typeID"] != q.get("typeID"):
                continue
            if (c["type"] == "ACTIVITY") != (q.get("type") == "ACTIVITY"):
                continue
            if undated:
                if c["date"]:
                    continue
            elif not in_range(c["date"], q.get("dateFrom", ""), q.get("dateTo", "")):
                continue
            result.append({"ID": c["ID"], "CalendarName": c["CalendarName"], "CalendarDate": c["date"],
                           "TargetSettingNum": c.get("TargetSettingNum", 0)})
        return {"ret": "1", "data": result}
    if method == "getCourseFiles":
        hall = hall_by_id(q.get("courseID", ""))
        for c in ([] if hall is None else hall["calendars"]):
            if c["ID"] == q.get("calendarID"):
                return {"ret": "1", "data": c["files"]}
        return {"ret": "1", "data": []}
    return None


# ---------------------------------------------------------------- CosCenter.aspx
def cos_center(q):
    method = q.get("method", "")
    if method == "getUUID":
        new = str(uuidlib.uuid4())
        with qr_lock:
            qr_codes[new] = {"issued": time.time(), "confirmed": False}
        return {"ret": "1", "uuid": new}
    if method == "checkUUID":
        with qr_lock:
            code = qr_codes.get(q.get("uuid", ""))
            if code is None or time.time() - code["issued"] > QR_LIFETIME:
                return {"ret": "您的二维码已经失效,请刷新！", "uuid": q.get("uuid", "")}
            if not code["confirmed"]:
                return {"ret": "0"}
        account = load("account.json")
        return dict({"ret": "1"}, **account)
    if method == "getCourseLicenseForTv":
        return {"stat": "0", "msg": "no licence"}
    if method == "getQRURL":
        hall = hall_by_id(q.get("courseID", ""))
        if hall is None:
            return {"ret": "0"}
        link = "https://www.coursehub.example/#/loginfbwl?courseNum=" + hall["CourseNum"]
        return {"ret": "1", "qrcode": dumps({"url": link})}
    if method in ("getCoursePlatformVersion", "getCoursePlatformCurriculumVersion"):
        v = load("versions.json")["platform" if method == "getCoursePlatformVersion" else "curriculum"]
        return {"Ret": "1", "Data": [{"Id": 1, "VersionNum": v["VersionNum"], "ReleaseDate": v["ReleaseDate"],
                                      "ForceUpdate": v.get("ForceUpdate", "")}]}
    return None


def expire():
    """Ages every uuid past its lifetime, as two minutes without a scan would."""
    with qr_lock:
        for code in qr_codes.values():
            code["issued"] -= QR_LIFETIME + 1
        return {"ret": "1", "expired": len(qr_codes)}


def scan():
    """The phone app's part of the QR sign-in: confirm the newest uuid."""
    with qr_lock:
        if not qr_codes:
            return {"ret": "0", "msg": "no uuid"}
        newest = max(qr_codes, key=lambda k: qr_codes[k]["issued"])
        qr_codes[newest]["confirmed"] = True
        return {"ret": "1", "uuid": newest}


# ---------------------------------------------------------------- files
def file_answer(path):
    """(bytes, content type) for a download, or None."""
    name = unquote(path).lstrip("/")
    base = os.path.basename(name)
    if base.lower().endswith(".zip"):
        installers = load("installers.json")
        if base not in installers:
            return None
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w") as z:
            z.writestr("readme.txt", installers[base])
        return buf.getvalue(), "application/zip"
    parts = name.split("/")
    if parts and parts[0].lower() == "courses" and len(parts) > 1:
        rel = "/".join(parts[1:])
        series = os.path.join(DATA, "series", rel)
        if "/" not in rel and os.path.isfile(series):
            with open(series, "rb") as f:
                return f.read(), "application/json"
        course_file = os.path.join(DATA, "files", "courses", rel)
        if os.path.isfile(course_file):
            with open(course_file, "rb") as f:
                return xor_coded(f.read()), "application/octet-stream"
        return None
    if parts and parts[0] == "normero":
        hall_file = os.path.join(DATA, "files", "normero", "/".join(parts[1:]))
        if os.path.isfile(hall_file):
            with open(hall_file, "rb") as f:
                return f.read(), "application/octet-stream"
    return None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_context = None

    def log_message(self, fmt, *args):
        if os.environ.get("COURSE_SERVER_LOG"):
            super().log_message(fmt, *args)

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tls = self.tls_context.wrap_socket(self.connection, server_side=True)
        self.connection = tls
        self.rfile = tls.makefile("rb")
        self.wfile = tls.makefile("wb")
        self.close_connection = False

    def answer(self, status, body, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        self.wfile.flush()

    def route(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        page = url.path.rsplit("/", 1)[-1].lower()
        if not url.netloc and url.path == "/scan":
            return scan()
        if not url.netloc and url.path == "/expire":
            return expire()
        if page == "cosclass.aspx":
            return cos_class(q)
        if page == "coscenter.aspx":
            return cos_center(q)
        return file_answer(url.path)

    def do_GET(self):
        if self.command == "POST":
            length = int(self.headers.get("Content-Length") or 0)
            self.rfile.read(length)
        try:
            result = self.route()
        except Exception as ex:  # a broken data file answers 500, the server keeps running
            self.answer(500, str(ex).encode("utf-8"), "text/plain")
            return
        if result is None:
            self.answer(404, b"not found", "text/plain")
        elif isinstance(result, tuple):
            self.answer(200, result[0], result[1])
        else:
            self.answer(200, dumps(result).encode("utf-8"), "application/json; charset=utf-8")

    do_POST = do_GET


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--port-file")
    args = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    Handler.tls_context = context
    server = Server(("127.0.0.1", args.port), Handler)
    port = server.server_address[1]
    if args.port_file:
        with open(args.port_file + ".tmp", "w") as f:
            f.write(str(port))
        os.replace(args.port_file + ".tmp", args.port_file)
    print(port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
