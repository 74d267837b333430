#!/usr/bin/env bash
# Builds the example, starts the stand-ins it needs (SQL Server and SRI from stubs/, aiosmtpd with
# STARTTLS over the example's certificate) in a fresh folder, runs one factura through signing,
# reception and authorization, then stops them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build -nologo -v q "$here/Example.csproj" >/dev/null
bin="$here/bin/Debug/net48"
work=$(mktemp -d)
cd "$work"
trap 'kill $(jobs -p) 2>/dev/null; wait 2>/dev/null; cd /; rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -keyout clave.pem -out cert.pem -subj /CN=Firmante -days 30 2>/dev/null
openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in cert.pem -inkey clave.pem \
  -out certificado.p12 -passout pass:clave-ejemplo
mono "$bin/SqlServer.exe" 52433 efact.db "$bin/ModeloDeDatos/scEntities.sql" &
mono "$bin/Sri.exe" 52480 &
/usr/bin/python3 "$here/../tests/smtp.py" 52025 cert.pem clave.pem facturacion@empresa.ec secreto correo &
for port in 52433 52480 52025; do
  for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
cp "$bin/Example.exe.config" .
mono "$bin/Example.exe" certificado.p12 clave-ejemplo
echo "RIDE text:"; pdftotext C:*.pdf - | head -8
echo "Mail sent: $(ls correo/new | wc -l) message(s) in the Maildir"
