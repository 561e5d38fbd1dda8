#!/usr/bin/env bash
# Sunucu stand-in'ini 127.0.0.1 üzerinde başlatır, programın iki ayarını ona yöneltir, komutu çalıştırır
# ve stand-in'i durdurur. Kullanım: stubs/standin-ile.sh [stand-in seçenekleri] -- komut [argümanlar]
set -euo pipefail
kok=$(cd "$(dirname "$0")/.." && pwd)
port=${STANDIN_PORT:-5080}
secenekler=()
while [ $# -gt 0 ] && [ "$1" != "--" ]; do secenekler+=("$1"); shift; done
[ $# -gt 0 ] && shift

dotnet build "$kok/stubs/SunucuStandIn" --nologo -v q >/dev/null
dotnet "$kok/stubs/SunucuStandIn/bin/Debug/net10.0/SunucuStandIn.dll" --urls "http://127.0.0.1:$port" --Logging:LogLevel:Default=Warning "${secenekler[@]}" &
pid=$!
trap 'kill $pid 2>/dev/null || true' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done

export SKT_LISANS_SUNUCUSU="http://127.0.0.1:$port" SKT_URUN_TARIH_SUNUCUSU="http://127.0.0.1:$port"
"$@"
