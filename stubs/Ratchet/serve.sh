#!/bin/sh
# Stand-in for SOLMEVIO's Ratchet update service: a static web server for this folder on 127.0.0.1
# (default port 8765). "check" announces a newer version; "add" (Add to Ratchet) always refuses.
# Point SwitchKeep at it with SWITCHKEEP_RATCHET_URL=http://127.0.0.1:8765/ (needs python3).
cd "$(dirname "$0")" && exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1
