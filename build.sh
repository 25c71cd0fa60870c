#!/usr/bin/env bash
# Packs the install folder out/: the stand-in client, a stand-in app.asar, their recovery copies,
# and the guard with the signed manifest of those files embedded as the resource RelinkIntegrity.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf out obj && mkdir -p out/resources/recovery obj
dotnet build stubs/Relink -c Release -o obj/relink -nologo -v q
cp obj/relink/Relink.exe out/
echo "Stand-in app.asar: the client's packed application." > out/resources/app.asar
version=$(sed -n 's/.*const string Version = "\(.*\)";.*/\1/p' src/Program.cs)
# The download address of each file's recovery copy; the default is stubs/repair-server on this machine.
base=${REPAIR_URL:-https://localhost:8443}
items=""
for path in Relink.exe resources/app.asar; do
  sha=$(sha256sum "out/$path" | cut -c1-64)
  gzip -9nc "out/$path" > "out/resources/recovery/$sha.gz"
  items="$items${items:+,}{\"path\":\"$path\",\"sha256\":\"$sha\",\"bytes\":$(stat -c %s "out/$path"),\"url\":\"$base/relink/releases/repair-$sha.gz\"}"
done
printf '{"schema":1,"version":"%s","files":[%s]}' "$version" "$items" > obj/manifest.json
signature=$(openssl dgst -sha256 -sign stubs/release-key.pem obj/manifest.json | base64 -w0)
printf '{"payload":"%s","signature":"%s"}' "$(base64 -w0 obj/manifest.json)" "$signature" > obj/RelinkIntegrity.json
dotnet build src -c Release -o obj/guard -nologo -v q -p:IntegrityFile="$PWD/obj/RelinkIntegrity.json"
cp obj/guard/RelinkGuard.exe out/
