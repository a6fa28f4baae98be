# Stand-in for the real FTP server (outside code, not rebuilt): pyftpdlib serving one root folder,
# one subfolder per account of LanveTra.SetServer_static, so the three servers stay apart.
import os, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

ACCOUNTS = [  # (host, user, password) exactly as in LanveTra.SetServer_static
    ("ftp.example", "mobiledata_user", "<FTP_PASSWORD>"),
    ("ftp-demo.example", "demo_user", "<DEMO_FTP_PASSWORD>"),
    ("ftp-test.example", "mobiletest_user", "<TEST_FTP_PASSWORD>"),
]

root = os.environ.get("FTP_ROOT", "/tmp/bonssav-ftp")
port = int(os.environ.get("FTP_PORT", "21"))
auth = DummyAuthorizer()
for host, user, pwd in ACCOUNTS:
    home = os.path.join(root, host)
    os.makedirs(home, exist_ok=True)
    auth.add_user(user, pwd, home, perm="elradfmwMT")
FTPHandler.authorizer = auth
FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()
