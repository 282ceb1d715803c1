#!/usr/bin/env bash
# Builds every part and runs every test on a clean checkout. Run as root (or with sudo) on Debian: it installs
# what is missing (Mono, Xvfb, OpenSSH's server), starts the SSH fake device of stubs/, then builds and runs
# the tests under a virtual display, since the window's tests need one.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel xvfb xauth openssh-server
fi

dotnet build SwitchKeep.slnx
bash stubs/start-ssh-device.sh
xvfb-run -a dotnet test SwitchKeep.slnx --no-build
