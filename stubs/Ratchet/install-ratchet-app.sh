#!/usr/bin/env bash
# Stand-in for the local SOLMEVIO Ratchet app: all SQLBulwark needs of it is the list of programs
# it keeps up to date (apps.json, a JSON array of product names) in its per-user folder.
set -euo pipefail
dir="${XDG_DATA_HOME:-$HOME/.local/share}/SOLMEVIO/Ratchet"
mkdir -p "$dir"
[ -f "$dir/apps.json" ] || echo '[]' > "$dir/apps.json"
echo "Ratchet app stand-in: $dir/apps.json"
