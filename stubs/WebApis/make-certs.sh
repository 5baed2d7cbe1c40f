#!/usr/bin/env bash
# Makes a local CA and a certificate for embed.spotify.com signed by it, for the WebApis stand-in,
# and has Mono trust that CA for the current user. Each CA gets a name of its own, since Mono finds a
# CA by its name. Nothing it makes is committed (certs/ is ignored).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs
cd certs
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=WebApis stand-in CA $(date +%s%N)" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=embed.spotify.com" 2>/dev/null
  printf 'subjectAltName=DNS:embed.spotify.com\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.pem 2>/dev/null
  # Mono reads only the older PKCS#12 algorithms.
  openssl pkcs12 -export -in server.pem -inkey server.key -out server.pfx -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --quiet --user ca.pem
