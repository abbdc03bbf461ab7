#!/usr/bin/env bash
# Stands in for the public PKI and DNS: makes a local CA and a server certificate for the stand-in
# server's host names, trusts the CA (system and Mono stores) and points the names at 127.0.0.1.
# Run as root. Idempotent: a second run changes nothing.
set -euo pipefail

NAMES=(login.microsoftonline.com graph.microsoft.com graph.windows.net versions.example)
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/StandIn/.certs"
TRUSTED=/usr/local/share/ca-certificates/dordevio-standin.crt
HOSTS_LINE="127.0.0.1 ${NAMES[*]}"

mkdir -p "$DIR"
cd "$DIR"

# Local CA, made once. Its name is unique, so CAs of other checkouts that are still trusted
# cannot be taken for it when a chain is built by issuer name.
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -subj "/CN=DordeVio stand-in CA $(date +%s)-$RANDOM" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  rm -f standin.crt
fi

# Server certificate for the four names, signed by the CA, made once.
if [ ! -s standin.key ] || [ ! -s standin.crt ]; then
  SAN=$(printf 'DNS:%s,' "${NAMES[@]}"); SAN=${SAN%,}
  openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=${NAMES[0]}" \
    -keyout standin.key -out standin.csr 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "$SAN" > standin.ext
  openssl x509 -req -in standin.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile standin.ext -out standin.crt 2>/dev/null
  rm -f standin.csr standin.ext
fi
chmod 600 ca.key standin.key

# Trust the CA system-wide; Debian's ca-certificates-mono hook passes it on to Mono's store.
if ! cmp -s ca.crt "$TRUSTED"; then
  cp ca.crt "$TRUSTED"
  update-ca-certificates >/dev/null 2>&1
fi
# If the hook did not reach Mono's store (certs/Trust holds DER copies), sync it by hand.
in_mono_store() {
  local f der; der=$(mktemp); openssl x509 -in ca.crt -outform der -out "$der"
  for f in /usr/share/.mono/certs/Trust/*; do
    if cmp -s "$der" "$f"; then rm -f "$der"; return 0; fi
  done
  rm -f "$der"; return 1
}
if command -v cert-sync >/dev/null && ! in_mono_store; then
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

# Point the names at this machine with exactly one /etc/hosts line, added only if missing.
if ! grep -qxF "$HOSTS_LINE" /etc/hosts; then
  [ -s /etc/hosts ] && [ -n "$(tail -c1 /etc/hosts)" ] && echo >> /etc/hosts
  echo "$HOSTS_LINE" >> /etc/hosts
fi
echo "stand-in certificates in $DIR; CA trusted; /etc/hosts has: $HOSTS_LINE"
