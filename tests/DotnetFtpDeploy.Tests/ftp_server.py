# FTP server for the tests: pyftpdlib on 127.0.0.1, a free port, one user with write rights.
# Usage: ftp_server.py ROOT USER PASSWORD [CERTFILE]; with CERTFILE (certificate and key, PEM) it speaks explicit TLS.
# Prints the port, then serves until killed.
import logging
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, user, password = sys.argv[1:4]
certfile = sys.argv[4] if len(sys.argv) > 4 else None

logging.basicConfig(level=logging.WARNING)
handler = TLS_FTPHandler if certfile else FTPHandler
handler.certfile = certfile
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user(user, password, root, perm="elradfmwMT")

server = FTPServer(("127.0.0.1", 0), handler)
print(server.address[1], flush=True)
server.serve_forever()
