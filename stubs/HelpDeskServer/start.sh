#!/usr/bin/env bash
# Starts the stand-in for the help-desk server: makes a self-signed certificate for localhost (once),
# makes the system and Mono trust it, builds the server and runs it in the foreground.
# Listens on https://localhost:5443 unless --urls URL (argument) or ASPNETCORE_URLS (env) says otherwise.
# Env: INSTALLERS_DIR (folder of fenleRo-Setup-<arch>-<version>.exe files), CUSTOMER_TOKEN_MINUTES (default 480),
# INSTALLER_BASE_URL (scheme://host[:port] the manifest names for installer downloads; default: the request's own).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .cert
if [ ! -f .cert/localhost.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout .cert/localhost.key -out .cert/localhost.pem 2>/dev/null
fi
openssl pkcs12 -export -in .cert/localhost.pem -inkey .cert/localhost.key -out .cert/localhost.pfx -passout pass:stub
trusted=/usr/local/share/ca-certificates/fenlero-helpdesk-stub.crt
if ! cmp -s .cert/localhost.pem "$trusted"; then
  cp .cert/localhost.pem "$trusted"
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
flock /tmp/fenlero-build.lock dotnet build HelpDeskServer.csproj -c Release -o bin/out -nologo -v q
export Kestrel__Certificates__Default__Path="$PWD/.cert/localhost.pfx" Kestrel__Certificates__Default__Password=stub
exec dotnet bin/out/HelpDeskServer.dll "$@"
