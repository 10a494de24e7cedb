#!/usr/bin/env bash
# Stand-in for the update server. Usage: stubs/update-server.sh RELEASE PORT
# Publishes RELEASE (a game folder as the new version should be) in the layout the launcher reads:
# manifest.txt, client-manifest.txt, theme-manifest.txt when the release holds the theme image
# (lines "<sha256> <path>"), and files/<sha256>; then serves it on http://127.0.0.1:PORT/updates/
# with python3's http.server until it is stopped. The first line it prints is the published folder.
set -euo pipefail
release=$(cd "$1" && pwd); port=$2
root=$(mktemp -d); out=$root/updates
trap 'kill ${server:-} 2>/dev/null; rm -rf "$root"' EXIT
trap 'exit 0' TERM INT
mkdir -p "$out/files"
publish() {
  local manifest=$out/$1 path sum; shift; : > "$manifest"
  for path; do
    sum=$(sha256sum "$release/$path" | cut -d' ' -f1)
    echo "$sum $path" >> "$manifest"; cp "$release/$path" "$out/files/$sum"
  done
}
# The paths and their order are the launcher's UpdatePaths, ClientUpdatePaths and ThemeImage.
publish manifest.txt pack/root.eix pack/root.epk lib/metinpro_credentials.pyd
publish client-manifest.txt Metin2Distribute-MobPass.exe daldetra_boss.tga
if [ -f "$release/daldetra-theme.jpg" ]; then publish theme-manifest.txt daldetra-theme.jpg; fi
echo "$out"
python3 -u -m http.server "$port" --bind 127.0.0.1 --directory "$root" & server=$!
wait "$server"
