#!/bin/sh
# Makes the sample payload in DIR/Files: manifest.json and License.pdf from here, the host package
# OpenTAP.TapPackage (stubs/tap's build output) and one .TapPackage per option of the manifest (the
# option project's files that the host lacks). Then run the installer with DIR as working directory.
set -e
[ -n "$1" ] || { echo "usage: make-payload.sh DIR" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
mkdir -p "$1/Files"
out=$(cd "$1/Files" && pwd)
art=${ARTIFACTS:-/tmp/art-payload}
cp "$here/Files/manifest.json" "$here/Files/License.pdf" "$out/"

build() { # project folder: builds it into $art/out/<folder>
  # Libraries copy their NuGet dependencies too, so that each package carries them.
  dotnet build "$root/$1" --artifacts-path "$art" -o "$art/out/$(basename "$1" .csproj)" -p:CopyLocalLockFileAssemblies=true -v q -nologo >&2
}

# pack NAME VERSION FOLDER [EXCLUDE-FOLDER]: zips FOLDER's files (less those EXCLUDE-FOLDER holds,
# project manifests and the option assemblies) with a package.xml into $out/NAME.TapPackage.
pack() {
  python3 - "$out/$1.TapPackage" "$@" <<'PY'
import os, sys, zipfile
target, name, version, folder = sys.argv[1:5]
exclude = sys.argv[5] if len(sys.argv) > 5 else None
options = {"OpenTap.Ai.Tools", "OpenTap.Ai.Scripting", "OpenTap.Ai.Cli", "OpenTap.Ai.Mcp"} - {name}
files = []
for d, _, names in os.walk(folder):
    for n in names:
        rel = os.path.relpath(os.path.join(d, n), folder)
        if n.endswith((".deps.json", ".pdb")) or os.path.splitext(n)[0] in options or (exclude and os.path.splitext(n)[0] != name and os.path.exists(os.path.join(exclude, rel))):
            continue
        files.append(rel)
xml = '<Package Name="%s" Version="%s">\n  <Description>%s</Description>\n%s</Package>\n' % (
    name, version, name, "".join('  <File Path="%s" />\n' % f for f in files))
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr("package.xml", xml)
    for f in files:
        z.write(os.path.join(folder, f), f)
print(target, len(files), "files")
PY
}

build stubs/tap/tap.csproj
pack OpenTAP 1.0.0 "$art/out/tap"
for p in 009_OpenTapAiTools/OpenTap.Ai.Tools 005_OpenTapAiScripting/OpenTap.Ai.Scripting \
         006_OpenTapAiCli/OpenTap.Ai.Cli 008_OpenTapAiMcp/OpenTap.Ai.Mcp; do
  build "$p.csproj" || { echo "make-payload: $p does not build, so its package is left out" >&2; continue; }
  pack "$(basename "$p")" 1.0.0 "$art/out/$(basename "$p")" "$art/out/tap"
done
