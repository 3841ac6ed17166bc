#!/usr/bin/env bash
# Prepares a fresh Debian machine to build, run and test Talveno; run once, as root.
set -euo pipefail
cd "$(dirname "$0")"

# Mono runs the net48 programs and tests, mono-service runs the agent, Xvfb gives Windows Forms a display.
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service xvfb >/dev/null
