#!/usr/bin/env bash
# Starts the 003 update service here (see README.md) against local stand-ins: this folder, served on
# 127.0.0.1:8000, is the update and firmware server; azurite on 127.0.0.1:10000 takes the usage upload;
# a sample product "SafeEar" is registered in a new SMS folder. The first tick runs 60 s after the start;
# state.json is set to 720, where every job of the tick is due. Ctrl+C stops it all.
set -euo pipefail
cd "$(dirname "$0")/../.."
run=$(mktemp -d)
azdir=${AZURITE_DIR:-/tmp/solvozo-azurite}

setsid python3 -m http.server 8000 --bind 127.0.0.1 --directory stubs/update-server >"$run/http.log" 2>&1 &
pids=$!
[ -x "$azdir/node_modules/.bin/azurite-blob" ] || npm install --prefix "$azdir" --no-audit --no-fund azurite@3.35.0 >/dev/null
setsid "$azdir/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$run/azurite" --skipApiVersionCheck --silent >/dev/null 2>&1 &
pids="$pids $!"
sleep 2

# An account SAS signed with the emulator's public dev key: it creates the container and is the service's token.
key=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==
expiry=$(date -u -d '+1 day' +%Y-%m-%dT%H:%M:%SZ)
sig=$(printf 'devstoreaccount1\nrwdlac\nb\nsco\n\n%s\n\nhttps,http\n2019-12-12\n' "$expiry" |
    openssl dgst -sha256 -mac HMAC -macopt "hexkey:$(printf %s "$key" | base64 -d | od -An -tx1 | tr -d ' \n')" -binary |
    base64 -w0 | sed 's/+/%2B/g; s/\//%2F/g; s/=/%3D/g')
export SMS_AZURE_SAS_TOKEN="sv=2019-12-12&ss=b&srt=sco&sp=rwdlac&se=$expiry&spr=https,http&sig=$sig"
export SMS_AZURE_URL=http://127.0.0.1:10000/devstoreaccount1/analytics
curl -s -o /dev/null -X PUT "$SMS_AZURE_URL?restype=container&$SMS_AZURE_SAS_TOKEN" -H "x-ms-version: 2019-12-12" -H "Content-Length: 0"
# At the end: the blobs that the service uploaded, then the servers stop.
trap 'echo "uploaded:"; curl -s "$SMS_AZURE_URL?restype=container&comp=list&$SMS_AZURE_SAS_TOKEN" -H "x-ms-version: 2019-12-12" |
    grep -o "<Name>[^<]*</Name>"; for p in $pids; do kill -- -$p 2>/dev/null; done' EXIT
export SMS_UPDATE_SERVER=http://127.0.0.1:8000 SMS_PROGRAM_DATA="$run" XDG_DATA_HOME="$run/xdg"

# SafeEar 1.0.0.0: its exe stands in with a script, its version is read from the .dll beside it.
dotnet build SolvoZoSMS -v q --nologo >/dev/null
sms="$run/Northwind Instruments/SMS"
mkdir -p "$sms/Software" "$run/SafeEar" "$XDG_DATA_HOME/Loupe/SafeEar"
cp SolvoZoSMS/bin/Debug/net10.0/Loupe.dll "$run/SafeEar/SafeEar.dll"
printf '#!/bin/sh\necho "SafeEar: scheduled jobs ($1) done"\n' >"$run/SafeEar/SafeEar.exe"
chmod +x "$run/SafeEar/SafeEar.exe"
cat >"$sms/Software/$(cat /proc/sys/kernel/random/uuid).xml" <<EOF
<software><Name>SafeEar</Name><UpdateChannel>Release</UpdateChannel><InstallPath>$run/SafeEar</InstallPath><Executable>SafeEar.exe</Executable><SendUsageStatistics>true</SendUsageStatistics><InstallUpdates>true</InstallUpdates><HasExtraJobs>true</HasExtraJobs><LastUpdated>0001-01-01T00:00:00</LastUpdated></software>
EOF
# A finished Loupe session of SafeEar, in the stand-in's file format, as the product would have left it.
now=$(date +%Y-%m-%dT%H:%M:%S)
id=$(cat /proc/sys/kernel/random/uuid)
printf '{"Id":"%s","Product":"SafeEar","Application":"SafeEar","ProcessId":0,"Start":"%s","End":"%s","Status":2,"IsNew":true}\n%s\tInformation\tSafeEar\tSample session\t\n' \
    "$id" "$now" "$now" "$(date '+%F %T.000')" >"$XDG_DATA_HOME/Loupe/SafeEar/$id.glf"
echo '{"Counter":720}' >"$sms/state.json"

echo "SMS folder: $run; service log: $XDG_DATA_HOME/Loupe/CirrusSMS/*.glf"
dotnet run --no-build --project SolvoZoSMS
