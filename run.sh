#!/usr/bin/env bash
# Builds the mod into a fresh copy of stubs/sample/game, serves stubs/sample/api and runs the game stand-in there.
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/stubs/ModApi" -v q -nologo
dotnet build "$root/src/AutoUpdate" -v q -nologo
game=$(mktemp -d)/game
cp -r "$root/stubs/sample/game" "$game"
cp -r "$root/src/AutoUpdate/bin/Debug/net10.0/." "$game/Mods/AutoUpdate"
echo "Game folder: $game"
dotnet "$root/stubs/ModApi/bin/Debug/net10.0/ModApi.dll" "$root/stubs/sample/api" 5600 > "$game.api" &
trap "kill $!" EXIT
until [ -s "$game.api" ]; do kill -0 $!; sleep 0.1; done
cd "$game" && dotnet "$root/stubs/Game/bin/Debug/net10.0/Game.dll"
