# Runs Debian's aiosmtpd (the real SMTP server) for the tests and the example: STARTTLS with a test
# certificate, a login that must match the sender's configured user and password, and every
# message kept in a Maildir.
# Usage: /usr/bin/python3 smtp.py PORT CERT.pem KEY.pem USER PASSWORD MAILDIR
import ssl
import sys
import time
import warnings

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

warnings.simplefilter("ignore", DeprecationWarning)
puerto, certificado, clave, usuario, password, carpeta = sys.argv[1:]
contexto = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
contexto.load_cert_chain(certificado, clave)
# Mono's SmtpClient asks for TLS 1.0 in STARTTLS, which OpenSSL 3 refuses by default.
contexto.minimum_version = ssl.TLSVersion.TLSv1
contexto.set_ciphers("DEFAULT@SECLEVEL=0")


def autenticar(servidor, sesion, sobre, mecanismo, datos):
    return AuthResult(success=datos.login.decode() == usuario and datos.password.decode() == password)


Controller(Mailbox(carpeta), hostname="127.0.0.1", port=int(puerto), tls_context=contexto, require_starttls=True,
           authenticator=autenticar, auth_require_tls=True).start()
while True:
    time.sleep(60)
