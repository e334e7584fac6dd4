#!/bin/sh
# Part of the tile stand-in (stubs/TileProxy): makes, with openssl, the certificates it serves
# https with, in the folder given: a test certificate authority (ca.pem) and, signed by it, the
# certificate of maps.google.com (maps.google.com.p12), which the stand-in loads when a CONNECT
# asks for maps.google.com:443. What is there already is kept. Then it adds the authority to the
# user's Mono trust store, so that the program trusts these certificates.
#   sh certificate.sh FOLDER
set -e
mkdir -p "$1"
cd "$1"
host=maps.google.com
# A new authority gets a name of its own: given a second one of a name already in the store,
# cert-sync keeps neither.
[ -f ca.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TileProxy test authority $(date +%s)" -keyout ca.key -out ca.pem 2>/dev/null
if [ ! -f $host.p12 ]; then
	openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout $host.key -out $host.csr 2>/dev/null
	printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' $host > $host.ext
	openssl x509 -req -in $host.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile $host.ext -out $host.pem 2>/dev/null
	# Mono reads a PKCS#12 file only when it is written with these older algorithms.
	openssl pkcs12 -export -in $host.pem -inkey $host.key -out $host.p12 -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --user ca.pem >/dev/null
