#!/usr/bin/env bash
# Builds a sample framework release to try and test Setup with (a stand-in for a real one):
#   OUT/payload.zip   an offline payload: payload.version, Framework/ (manifest.json, NuGetPackages/
#                     with one small package and its SHA-256, Binaries/) and the ApplicationService,
#                     WorkflowService and Web categories, whose Binaries hold a launcher
#                     Lorsalin.{Role} that runs the host stand-in (stubs/Lorsalin.Stubs).
#   OUT/store/        the same release for the store role: {Category}/{VERSION}.crpck, each a zip of
#                     its category's folder, with the package left out of Framework and served
#                     only by the feed in feed/.
# Usage: make-payload.sh OUT [VERSION]   (STUBS_BIN may name an already built Lorsalin.Stubs output)
set -euo pipefail
out=$(mkdir -p "$1" && cd "$1" && pwd)
version=${2:-v1.0.0}
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

stubs_bin=${STUBS_BIN:-}
if [ -z "$stubs_bin" ]; then
  stubs_bin="$work/stubs-bin"
  dotnet build "$here/Lorsalin.Stubs/Lorsalin.Stubs.csproj" -c Release -o "$stubs_bin" -nologo -v q >&2
fi

payload="$work/payload"
package_id=Lorsalin.Sample
package_version=1.0.0
nupkg=$(echo "$package_id.$package_version.nupkg" | tr 'A-Z' 'a-z')

# The package: one assembly, which the framework's Binaries ship too.
mkdir -p "$work/pkg/lib/net10.0" "$payload/Framework/NuGetPackages" "$payload/Framework/Binaries"
printf 'sample assembly %s\n' "$version" > "$work/pkg/lib/net10.0/$package_id.dll"
(cd "$work/pkg" && zip -qr "$payload/Framework/NuGetPackages/$nupkg" .)
cp "$work/pkg/lib/net10.0/$package_id.dll" "$payload/Framework/Binaries/"
sha=$(sha256sum "$payload/Framework/NuGetPackages/$nupkg" | cut -d' ' -f1)
cat > "$payload/Framework/manifest.json" <<JSON
{
  "version": "${version#v}",
  "packages": [
    { "id": "$package_id", "version": "$package_version", "sha256": "$sha" }
  ]
}
JSON
echo "$version" > "$payload/payload.version"

for role in ApplicationService WorkflowService Web; do
  bin="$payload/$role/Binaries"
  mkdir -p "$bin"
  cp -r "$stubs_bin"/. "$bin/"
  cat > "$bin/Lorsalin.$role" <<SH
#!/bin/sh
# Sample host launcher: runs the host stand-in as $role.
exec dotnet "\$(dirname "\$0")/Lorsalin.Stubs.dll" host $role
SH
  chmod 755 "$bin/Lorsalin.$role"
done

rm -f "$out/payload.zip"
(cd "$payload" && zip -qr "$out/payload.zip" .)

rm -rf "$out/store"
mkdir -p "$out/store/feed"
mv "$payload/Framework/NuGetPackages/$nupkg" "$out/store/feed/"
rmdir "$payload/Framework/NuGetPackages"
for category in Framework ApplicationService WorkflowService Web; do
  mkdir -p "$out/store/$category"
  (cd "$payload/$category" && zip -qr "$out/store/$category/$version.crpck" .)
done
echo "$out/payload.zip"
