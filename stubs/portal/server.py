# Stand-in for the care portal (https://apps.careportal.example) and the document server
# (https://docx.documents.example): one HTTPS server on 127.0.0.1:443 that answers both names
# with the files of site/ (404 for a missing one). start.sh starts it with its certificate's folder.
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(here, "site"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(sys.argv[1], "cert.pem"), os.path.join(sys.argv[1], "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
