#!/usr/bin/env bash
# Örnek oyunu yama sunucusu stand-in'i ile yayımlar, 127.0.0.1:8765'te sunar ve launcher'ı açar.
# Launcher kapanınca sunucu da durur. Yayımlanan klasör: .run/www, oyunun kaynağı: .run/game.
# Ek argümanlar publish'e gider, örneğin: --launcher DOSYA SÜRÜM
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build LordOfSeaLauncher.sln -c Release -nologo -v q
mkdir -p .run/game/data
cp -r stubs/sample/. .run/game/
cp stubs/GameStandIn/bin/Release/net48/LordOfSea.exe .run/game/
# İlerlemenin görülebilmesi için büyükçe, sıkışmayan bir veri dosyası (bir kez üretilir).
[ -f .run/game/data/ocean.pak ] || head -c 48000000 /dev/urandom > .run/game/data/ocean.pak
server="mono stubs/PatchServer/bin/Release/net48/PatchServer.exe"
$server publish .run/game .run/www 1.0 LordOfSea.exe --notice "Örnek yayın: stand-in yama sunucusu" "$@"
$server serve .run/www 8765 > .run/server.log 2>&1 &
server_pid=$!
trap 'kill $server_pid' EXIT
mono src/bin/Release/net48/LordOfSeaLauncher.exe
# Kendini güncelleyen launcher yeni sürümüyle yeniden başlar; sunucu o da kapanana kadar açık kalır.
while pgrep -f net48/LordOfSeaLauncher.exe > /dev/null; do sleep 1; done
