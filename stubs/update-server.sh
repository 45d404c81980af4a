#!/usr/bin/env bash
# Stand-in for the launcher's update server, whose default host cannot be reached here. It serves
# the files of one folder over HTTPS on this machine (localhost), handing the work to openssl's
# s_server -WWW, with a self-signed certificate for localhost and 127.0.0.1 that it makes once.
# .NET on Linux trusts that certificate when the app runs with SSL_CERT_FILE set to the cert.pem
# path this script prints.
# Usage: stubs/update-server.sh FOLDER [PORT]   (PORT defaults to 8443; Ctrl+C stops it)
set -euo pipefail
folder=$(cd "${1:?usage: update-server.sh FOLDER [PORT]}" && pwd)
port=${2:-8443}
certs=${UPDATE_SERVER_CERTS:-${TMPDIR:-/tmp}/ixberel-update-server}
mkdir -p "$certs"
if [ ! -f "$certs/cert.pem" ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 30 \
    -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
    -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
fi
echo "Serving $folder at https://localhost:$port/ (start the app with SSL_CERT_FILE=$certs/cert.pem)"
cd "$folder"
exec openssl s_server -quiet -WWW -accept "$port" -cert "$certs/cert.pem" -key "$certs/key.pem"
