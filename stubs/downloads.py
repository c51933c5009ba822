#!/usr/bin/python3
# SUPLENTE de los sitios de donde LocalAi baja la IA: la lista de versiones de llama.cpp (GitHub),
# con un .zip que trae el suplente de llama-server.exe, y los modelos .gguf (huggingface.co, en
# <repo>/resolve/main/<archivo>), desde el byte que pida un Range. Sirve por HTTPS en 127.0.0.1 con
# el certificado que se le da.
#   /usr/bin/python3 stubs/downloads.py PUERTO cert.pem key.pem llama-server.exe
import io, json, ssl, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, cert, key, server_exe = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
ZIP = "/ggml-org/llama.cpp/releases/download/b4242/llama-b4242-bin-win-cpu-x64.zip"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.startswith("/repos/ggml-org/llama.cpp/releases"):
            url = "https://127.0.0.1:%d%s" % (port, ZIP)
            body = json.dumps([{"tag_name": "b4242", "assets": [{"browser_download_url": url}]}]).encode()
        elif self.path == ZIP:
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, "w") as z:
                z.write(server_exe, "llama-server.exe")
            body = buf.getvalue()
        elif "/resolve/main/" in self.path and self.path.endswith(".gguf"):
            body = b"GGUF" + self.path.encode() * 1000   # un modelo de mentira, con su nombre
        else:
            self.send_error(404)
            return
        start = int(self.headers.get("Range", "bytes=0-")[6:].split("-")[0])   # retomar: "bytes=N-"
        self.send_response(206 if start else 200)
        if start:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(body) - 1, len(body)))
        body = body[start:]
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)
server.socket = tls.wrap_socket(server.socket, server_side=True)
print("descargas en https://127.0.0.1:%d" % port, flush=True)
server.serve_forever()
