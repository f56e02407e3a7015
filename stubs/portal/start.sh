#!/usr/bin/env bash
# Starts the stand-in care portal and document server (server.py) in the background: makes its
# self-signed certificate for both names once a machine, trusts it for Mono and maps both names here.
set -e
cd "$(dirname "$0")"
names="apps.careportal.example docx.documents.example"
certs=/var/lib/careportal-stub
mkdir -p $certs
[ -f $certs/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $certs/key.pem -out $certs/cert.pem \
  -subj /CN=apps.careportal.example -addext "subjectAltName=DNS:${names// /,DNS:}" 2>/dev/null
cert-sync --user $certs/cert.pem >/dev/null
for name in $names; do
  grep -q " $name" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
# One server a machine, serving this checkout's site/: the one started before is replaced.
[ -f $certs/server.pid ] && kill $(cat $certs/server.pid) 2>/dev/null && sleep 1
python3 server.py $certs > $certs/server.log 2>&1 & echo $! > $certs/server.pid
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0; sleep 0.1; done
echo "the stand-in server did not start: see $certs/server.log" >&2
exit 1
