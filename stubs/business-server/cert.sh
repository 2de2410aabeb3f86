#!/usr/bin/env bash
# Stands in for the business server's public certificate: makes a local CA and a certificate for
# 127.0.0.1/localhost signed by it (openssl), and trusts the CA on this machine (system store and
# Mono's store). Needs root to trust (CI and the README start run as root). Prints the cache folder.
set -euo pipefail
dir=${RENLABEX_STUB_CACHE:-${XDG_CACHE_HOME:-$HOME/.cache}/renlabex-stubs}
mkdir -p "$dir" && cd "$dir"
if [ ! -f ca.key ] || ! openssl x509 -checkend 86400 -noout -in ca.crt >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=RenlaBex stand-in local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  rm -f server.crt
fi
if [ ! -f server.crt ] || ! openssl x509 -checkend 86400 -noout -in server.crt >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile server.ext -out server.crt 2>/dev/null
  cat server.crt ca.crt > server-chain.crt
fi
trusted=/usr/local/share/ca-certificates/renlabex-stub-ca.crt
if ! cmp -s ca.crt "$trusted"; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
  $sudo cp ca.crt "$trusted"
  $sudo update-ca-certificates >/dev/null 2>&1
  $sudo cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
echo "$dir"
