#!/usr/bin/env bash
# Starts the server stand-in (stubs/course_server.py) in the background and prints its port.
# It makes a certificate for every https host that the program names, has Mono trust it
# (cert-sync --user), and leaves the server running. Point the program at it with
#   http_proxy=http://127.0.0.1:PORT https_proxy=http://127.0.0.1:PORT
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
run="${COURSE_SERVER_DIR:-/tmp/course_server}"
mkdir -p "$run"

hosts="www.courseservice.example www.coursehub.example partner.coursehub.example school.partnerschool.example
 portal.example www.portal.example www.course-center.example www.course-platform.example course-platform.example
 download.example downloads.example files.example www.vendor.example api.ipify.org icanhazip.com ipinfo.io localhost"
san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)
if [ ! -s "$run/cert.pem" ]; then
  # A subject of its own each time: Mono's store files certificates by subject.
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=course server stand-in $(date +%s)" \
    -addext "subjectAltName=${san%,}" -keyout "$run/key.pem" -out "$run/cert.pem" >/dev/null 2>&1
fi
cert-sync --user "$run/cert.pem" >/dev/null

rm -f "$run/port"
nohup python3 "$here/course_server.py" --cert "$run/cert.pem" --key "$run/key.pem" --port-file "$run/port" \
  >"$run/server.log" 2>&1 &
for _ in $(seq 1 100); do
  [ -s "$run/port" ] && break
  sleep 0.1
done
cat "$run/port"
