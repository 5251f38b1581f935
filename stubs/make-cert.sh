#!/usr/bin/env bash
# Makes the signing certificate that the sign-in stand-in signs with: self-signed by openssl, imported
# with its private key into Mono's CurrentUser\My store. Prints its thumbprint.
set -eu
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=AzureSyncUsersJob \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$dir/key.pem" -in "$dir/cert.pem" -out "$dir/cert.pfx" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p "" My "$dir/cert.pfx" >/dev/null
openssl x509 -in "$dir/cert.pem" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
rm -rf "$dir"
