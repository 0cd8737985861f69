#!/usr/bin/env bash
# Starts the stand-in for the release server (stubs/ReleaseServer) on the folder that `vpk pack`
# wrote. It points the release host named in ReleaseUpdateBackend.Repository at this machine in
# /etc/hosts, makes a certificate for that host that this machine trusts, and serves HTTPS on
# port 443 of localhost. Run as root: stubs/serve-releases.sh RELEASES_DIR
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
releases=$(realpath "${1:?usage: stubs/serve-releases.sh RELEASES_DIR}")
host=$(grep -oP 'Repository = "https://\K[^/"]+' "$here/../GalmeRex.Desktop/src/ReleaseUpdateBackend.cs")
state=/var/lib/galmerex-release-server
mkdir -p "$state"
grep -qE "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
if [ ! -f "$state/$host.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$state/$host.key" -out "$state/$host.crt" 2>/dev/null
  cp "$state/$host.crt" "/usr/local/share/ca-certificates/$host.crt"
  update-ca-certificates >/dev/null
fi
exec dotnet run --project "$here/ReleaseServer" -- --releases "$releases" --urls https://localhost:443 \
  --Kestrel:Certificates:Default:Path="$state/$host.crt" --Kestrel:Certificates:Default:KeyPath="$state/$host.key"
