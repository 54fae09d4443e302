#!/usr/bin/python3
"""Stand-in for the PAC's REST services on 127.0.0.1: stamping, additional services, the captcha page and the
download area.

    /usr/bin/python3 stubs/pac_server.py [PORT] [DOWNLOAD_FOLDER]      (defaults: 8091, no download area)

POST /PACService/Timbrado/<type>       PACParams10 JSON. Answers FAIL (code 401) as for an account without balance,
                                       unless a test's own request set the account paid (POST /control/paid; POST
                                       /control/unpaid undoes it). When paid: FAIL for XML it cannot read or without
                                       seal; CAPTCHA while AdditionalInformation lacks "Confirmacion", with a new
                                       random code for the document (kept by its seal) drawn in the PNG; FAIL
                                       (CFDI33128) for a "Confirmacion" that is not that code; else SUCCESS with a TFD
                                       (1.1 for CFDI, 1.0 for Retenciones) sealed with its own certificate.
POST /PACService/ServiciosAdicionales/<service>   answers the service name with the posted request.
GET  /certificado                      the stand-in's certificate (DER, base64), to trust its timbres.
GET  /captcha                          an HTML page with the last captcha image inline (PNG, base64).
GET  /control/captcha                  the last code asked for, for a test's own request.
GET  /Descargas/<md5(name)>.txt        the file <name> of DOWNLOAD_FOLDER, base64-encoded (as CipUtility decodes).
"""
import base64
import datetime
import hashlib
import json
import os
import random
import struct
import subprocess
import sys
import tempfile
import uuid
import xml.etree.ElementTree as ET
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CERT_NUMBER = "20001000000300099992"
STATE = {"paid": False, "captcha": ""}
CODES = {}
WORK = tempfile.mkdtemp(prefix="pac-")
KEY = os.path.join(WORK, "pac.key")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", KEY, "-out", os.path.join(WORK, "pac.pem"),
                "-days", "1000", "-subj", "/CN=PAC de pruebas/x500UniqueIdentifier=SAT970701NN3",
                "-set_serial", "0x" + CERT_NUMBER.encode().hex()], check=True, capture_output=True)
CERTIFICATE = subprocess.run(["openssl", "x509", "-in", os.path.join(WORK, "pac.pem"), "-outform", "DER"],
                             check=True, capture_output=True).stdout


def sign(text, digest):
    out = subprocess.run(["openssl", "dgst", "-" + digest, "-sign", KEY], input=text.encode("utf-8"), check=True, capture_output=True)
    return base64.b64encode(out.stdout).decode()


def timbre(seal, document_type):
    now = datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")
    uid = str(uuid.uuid4()).upper()
    ns = 'xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital"'
    if document_type == "RetencionPagos":
        sat = sign("||1.0|%s|%s|%s|%s||" % (uid, now, seal, CERT_NUMBER), "sha1")
        return "TFD_1_0", ('<tfd:TimbreFiscalDigital %s version="1.0" UUID="%s" FechaTimbrado="%s" selloCFD="%s" '
                           'noCertificadoSAT="%s" selloSAT="%s"/>' % (ns, uid, now, seal, CERT_NUMBER, sat))
    sat = sign("||1.1|%s|%s|SAT970701NN3|%s|%s||" % (uid, now, seal, CERT_NUMBER), "sha256")
    return "TFD_1_1", ('<tfd:TimbreFiscalDigital %s Version="1.1" UUID="%s" FechaTimbrado="%s" RfcProvCertif="SAT970701NN3" '
                       'SelloCFD="%s" NoCertificadoSAT="%s" SelloSAT="%s"/>' % (ns, uid, now, seal, CERT_NUMBER, sat))


def fail(code, message):
    return {"ResultType": "FAIL", "ResponseList": [], "ErrorMessages": [{"Code": code, "Message": message, "Detail": ""}]}


def stamp(document_type, request):
    if not STATE["paid"]:
        return dict(fail("401", "La cuenta no tiene saldo suficiente para timbrar"),
                    LicenseInfo={"InformacionAdicional": "Cuenta sin saldo", "InformacionSaldo": "0"})
    try:
        root = ET.fromstring(request["Body"]["XmlString"].encode("utf-8"))
    except (ET.ParseError, KeyError, TypeError):
        return fail("301", "El XML no se puede leer")
    seal = next((v for k, v in root.attrib.items() if k in ("Sello", "sello")), None)
    if seal is None:
        return fail("302", "El documento no tiene sello")
    info = {i.get("Key"): i.get("Value") for i in request.get("AdditionalInformation") or []}
    if not info.get("Confirmacion"):
        CODES[seal] = STATE["captcha"] = "%05d" % random.randrange(100000)
        return {"ResultType": "CAPTCHA",
                "ResponseList": [{"ResponseType": "IMAGEN_CONFIRMACION", "ResponseValue": json.dumps({"Imagen": png_base64(CODES[seal])})},
                                 {"ResponseType": "URL_CONFIRMACION", "ResponseValue": "http://127.0.0.1:%d/captcha" % PORT}],
                "ErrorMessages": [{"Code": "CFDI33127", "Message": "Se requiere la clave de confirmación", "Detail": ""}]}
    if CODES.get(seal) != info["Confirmacion"]:
        return fail("CFDI33128", "El código de confirmación no corresponde con el XML")
    del CODES[seal]
    kind, tfd = timbre(seal, document_type)
    return {"ResultType": "SUCCESS", "ResponseList": [{"ResponseType": kind, "ResponseValue": tfd}], "ErrorMessages": []}


# Digits 0-9 in a 3x5 bitmap font, row by row.
FONT = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"]


def png_base64(code):
    """A gray PNG with the code's digits drawn dark, each font cell 4x4 pixels."""
    scale, width, height = 4, 4 * len(code) + 1, 7
    def dark(x, y):
        digit, col = divmod(x - 1, 4)
        return 0 <= digit < len(code) and col < 3 and 1 <= y <= 5 and FONT[int(code[digit])][(y - 1) * 3 + col] == "1"
    rows = b"".join(b"\x00" + bytes(40 if dark(x // scale, y // scale) else 220 for x in range(width * scale)) for y in range(height * scale))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width * scale, height * scale, 8, 0, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")
    return base64.b64encode(png).decode()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        parts = self.path.strip("/").split("/")
        if parts[:1] == ["control"]:
            STATE["paid"] = parts[1:] == ["paid"]
            return self.answer(200, json.dumps(STATE))
        if parts[:2] == ["PACService", "Timbrado"] and len(parts) == 3:
            return self.answer(200, json.dumps(stamp(parts[2], json.loads(body))))
        if parts[:2] == ["PACService", "ServiciosAdicionales"] and len(parts) == 3:
            return self.answer(200, json.dumps({"Servicio": parts[2], "Resultado": "OK", "Solicitud": json.loads(body or "null")}))
        self.answer(404, json.dumps({"error": "not found"}))

    def do_GET(self):
        if self.path == "/certificado":
            return self.answer(200, base64.b64encode(CERTIFICATE), "text/plain")
        if self.path == "/captcha":
            return self.answer(200, '<html><body><img alt="captcha" src="data:image/png;base64,%s"/></body></html>' % png_base64(STATE["captcha"]), "text/html")
        if self.path == "/control/captcha":
            return self.answer(200, STATE["captcha"], "text/plain")
        if self.path.startswith("/Descargas/") and DOWNLOADS:
            wanted = self.path[len("/Descargas/"):].replace(".txt", "")
            for name in os.listdir(DOWNLOADS):
                if hashlib.md5(name.encode("utf-8")).hexdigest() == wanted:
                    with open(os.path.join(DOWNLOADS, name), "rb") as f:
                        return self.answer(200, base64.b64encode(f.read()), "text/plain")
        self.answer(404, "not found", "text/plain")

    def log_message(self, *args):
        pass


PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8091
DOWNLOADS = sys.argv[2] if len(sys.argv) > 2 else None

if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("PAC stand-in on 127.0.0.1:%d" % PORT, flush=True)
    server.serve_forever()
