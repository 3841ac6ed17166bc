#!/usr/bin/env bash
# Prepares a fresh Debian machine to build, run and test Talveno; run once, as root.
set -euo pipefail
cd "$(dirname "$0")"

# Mono runs the net48 programs and tests, mono-service runs the agent, Xvfb gives Windows Forms a display.
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service xvfb openssl curl >/dev/null

# The stand-in for Talveno's web services answers for the services' host names on this machine,
# over HTTPS with a certificate made here and trusted by Mono.
grep -q "signatures.example" /etc/hosts || echo "127.0.0.1 signatures.example signature-service.example campaigns.example" >> /etc/hosts
cert=stubs/TalvenoServices/cert
if [ ! -f $cert/cert.pem ]; then
    # Each certificate gets a subject of its own: Mono's store names its files by the subject,
    # so a new certificate is never taken for an older one.
    mkdir -p $cert
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout $cert/key.pem -out $cert/cert.pem \
        -subj "/CN=Talveno services stand-in $(date +%s%N)" \
        -addext "subjectAltName=DNS:signatures.example,DNS:signature-service.example,DNS:campaigns.example" 2>/dev/null
fi
cert-sync --user $cert/cert.pem >/dev/null
