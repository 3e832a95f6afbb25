#!/usr/bin/env bash
# Stand-in for the USB DSC token: makes a self-signed RSA certificate (key usage digitalSignature,
# nonRepudiation) and its key with openssl, imports both into the current user's personal store
# with Mono's certmgr (under $XDG_CONFIG_HOME/.mono, else ~/.config/.mono), then prints its subject.
# Usage: make-token-cert.sh [COMMON_NAME]
set -euo pipefail
name="${1:-EDS Test Signer}"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/O=EDS Test/CN=$name" \
  -addext "keyUsage=critical,digitalSignature,nonRepudiation" \
  -keyout "$work/token.key" -out "$work/token.pem" 2>/dev/null
openssl x509 -in "$work/token.pem" -outform DER -out "$work/token.cer"
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
  -inkey "$work/token.key" -in "$work/token.pem" -passout pass:token -out "$work/token.pfx"
certmgr -add -c My "$work/token.cer" >/dev/null
certmgr -importKey -c -p token My "$work/token.pfx" >/dev/null
openssl x509 -in "$work/token.pem" -noout -subject -nameopt RFC2253 | sed "s/^subject=//; s/,/, /g"
