#!/usr/bin/env bash
# Stand-in for the user's USB token: makes a self-signed test certificate with openssl, in the
# PKCS#12 form that Mono reads, puts it with its private key into the current user's personal
# store with certmgr, and prints its serial.
set -euo pipefail
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
# 16 hex digits, the first one 1, so the serial needs no sign padding and reads the same everywhere.
serial=$(openssl rand -hex 8 | tr a-f A-F | sed 's/^./1/')
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=COApp Test Token" -set_serial "0x$serial" \
    -keyout "$dir/k.pem" -out "$dir/c.pem" 2>/dev/null
openssl pkcs12 -export -in "$dir/c.pem" -inkey "$dir/k.pem" -out "$dir/t.pfx" -passout pass:token \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p token My "$dir/t.pfx" >/dev/null
echo "$serial"
