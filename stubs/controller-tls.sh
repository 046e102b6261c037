#!/usr/bin/env bash
# Makes the stand-in controller's self-signed TLS certificate (localhost, 127.0.0.1) once, and installs it
# into the system trust store as an administrator would, which also syncs it into Mono's store. Run as root.
set -euo pipefail
dir="${XDG_CONFIG_HOME:-$HOME/.config}/workrunner-controller"
mkdir -p "$dir"
if [ ! -f "$dir/tls.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$dir/tls.key" -out "$dir/tls.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in "$dir/tls.crt" -inkey "$dir/tls.key" -out "$dir/tls.pfx"
  chmod 600 "$dir/tls.key" "$dir/tls.pfx"
fi
if ! cmp -s "$dir/tls.crt" /usr/local/share/ca-certificates/workrunner-controller.crt; then
  cp "$dir/tls.crt" /usr/local/share/ca-certificates/workrunner-controller.crt
  update-ca-certificates >/dev/null
fi
