#!/usr/bin/env bash
# Starts the launcher here. Usage: stubs/start.sh [FOLDER]   (headless: xvfb-run -a stubs/start.sh)
# Builds, lays out in FOLDER (a new temporary folder when none is given) release/, the new version
# of the game, and game/, an older one with the launcher, some files missing or different; serves
# release/ with the update-server stand-in on a loopback port and runs the launcher in game/.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/src" -c Release -nologo -v q
out=$here/src/bin/Release/net48
folder=${1:-$(mktemp -d)}; mkdir -p "$folder"; folder=$(cd "$folder" && pwd)
release=$folder/release; game=$folder/game
mkdir -p "$release/pack" "$release/lib" "$game/pack"
printf 'root index 2\n' > "$release/pack/root.eix"
printf 'root pack\n' > "$release/pack/root.epk"
printf 'credentials 2\n' > "$release/lib/metinpro_credentials.pyd"
printf 'boss art\n' > "$release/daldetra_boss.tga"
convert -size 640x360 gradient:'#7a3d19-#1c1714' "$release/daldetra-theme.jpg"
cp "$out/stand-in/Metin2Distribute-MobPass.exe" "$release/"
cp "$out/stand-in/Metin2Distribute-MobPass.exe" "$out/Daldetra.Patcher.exe" "$out/Daldetra.Patcher.exe.config" "$out/libuser32.so" "$game/"
printf 'root index 1\n' > "$game/pack/root.eix"
cp "$release/pack/root.epk" "$game/pack/"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
"$here/stubs/update-server.sh" "$release" "$port" > /dev/null & server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
echo "game folder: $game; update server: http://127.0.0.1:$port/updates/"
cd "$game" && PATCHER_UPDATE_URL=http://127.0.0.1:$port/updates/ mono Daldetra.Patcher.exe
