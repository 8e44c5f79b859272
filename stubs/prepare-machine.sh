#!/bin/sh
# Prepares a machine (as root, for a manual try) so the hard-coded https hosts (api.themoviedb.org, plex.tv, ...) reach
# the local stand-ins: maps them to 127.0.0.1 in /etc/hosts, makes a self-signed CA + server cert for them in
# stubs/.certs, trusts the CA (update-ca-certificates), then runs `python3 stubs/run.py --https` (TLS on 127.0.0.1:443).
# Usage: sh stubs/prepare-machine.sh [certs|undo]   certs = only make the certificates; undo = remove hosts + CA.
set -eu
STUBS=$(cd "$(dirname "$0")" && pwd)
CERTS=$STUBS/.certs
CA_DEST=/usr/local/share/ca-certificates/marquee-stubs-ca.crt
HOSTS=$(python3 "$STUBS/run.py" --hosts)
MARK="# marquee-stubs"

if [ "${1:-}" = undo ]; then
  sed -i "/$MARK\$/d" /etc/hosts
  rm -f "$CA_DEST" && update-ca-certificates --fresh >/dev/null
  echo "removed the /etc/hosts entries and the stub CA"; exit 0
fi

mkdir -p "$CERTS"
if [ ! -f "$CERTS/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Marquee stubs local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$CERTS/ca.key" -out "$CERTS/ca.crt" 2>/dev/null
fi
SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1
openssl req -newkey rsa:2048 -nodes -subj "/CN=marquee-stubs" -keyout "$CERTS/stubs.key" -out "$CERTS/stubs.csr" 2>/dev/null
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$SAN" > "$CERTS/ext.cnf"
openssl x509 -req -in "$CERTS/stubs.csr" -CA "$CERTS/ca.crt" -CAkey "$CERTS/ca.key" -CAcreateserial -days 825 \
  -extfile "$CERTS/ext.cnf" -out "$CERTS/stubs.crt" 2>/dev/null
chmod 600 "$CERTS"/*.key
echo "certificates in $CERTS (CA: ca.crt, server: stubs.crt/stubs.key)"
[ "${1:-}" = certs ] && exit 0

[ "$(id -u)" = 0 ] || { echo "run as root" >&2; exit 1; }
sed -i "/$MARK\$/d" /etc/hosts
for h in $HOSTS; do printf '127.0.0.1 %s %s\n' "$h" "$MARK" >> /etc/hosts; done
cp "$CERTS/ca.crt" "$CA_DEST" && update-ca-certificates >/dev/null
echo "/etc/hosts maps: $HOSTS"
exec python3 "$STUBS/run.py" --https
