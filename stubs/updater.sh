#!/usr/bin/env bash
# Stand-in for the updater's part of an update. It lays out a new install root with a source and a
# target version (the stand-in app in both, the built activation host in the target, a canonical
# release-files.json in each), the data files and their snapshot, starts the old app, writes
# job.json and starts the activation host from the target's folder with the kernel32 stand-in
# preloaded, then prints the host's exit code.
# Usage: updater.sh <new install root> [activation-host.exe]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$1
host=${2:-$here/../ImpositionActivation/bin/Release/net48/activation-host.exe}
app=$here/build/印小帮_app.exe
source_version=1.0.0
target_version=1.1.0
if [ -e "$root" ] && [ -n "$(ls -A "$root")" ]; then
  echo "install root must be a new folder: $root" >&2
  exit 2
fi
mkdir -p "$root"
root=$(realpath "$root")

sha() { sha256sum "$1" | cut -d' ' -f1; }

# Writes release-files.json in canonical form, so the tree hash is the SHA-256 of that file.
write_release_files() {
  local dir=$1 entries="" path
  while IFS= read -r path; do
    entries+="${entries:+,}{\"path\":\"$path\",\"sha256\":\"$(sha "$dir/$path")\",\"size\":$(stat -c %s "$dir/$path")}"
  done < <(cd "$dir" && find . -type f ! -name release-files.json | sed 's|^\./||' | LC_ALL=C sort)
  printf '{"files":[%s]}' "$entries" > "$dir/release-files.json"
  sha "$dir/release-files.json"
}

mkdir -p "$root/versions/$source_version" "$root/versions/$target_version"
cp "$app" "$root/versions/$source_version/"
cp "$app" "$host" "$root/versions/$target_version/"
source_tree=$(write_release_files "$root/versions/$source_version")
target_tree=$(write_release_files "$root/versions/$target_version")
printf '{"schema_version":1,"version":"%s","tree_sha256":"%s"}' "$source_version" "$source_tree" > "$root/current.json"

mkdir -p "$root/data/presets"
printf '{"paper":"A4","sheets_per_signature":4}' > "$root/data/presets/user_settings.json"
printf '{"dismissed":["welcome"]}' > "$root/data/presets/notice_state.json"

token=$(head -c 32 /dev/urandom | sha256sum | cut -c1-64)
job_dir=$root/updates/jobs/$token
mkdir -p "$job_dir/snapshot/presets"
entries=""
for name in notice_state.json user_settings.json; do
  cp "$root/data/presets/$name" "$job_dir/snapshot/presets/$name"
  entries+="${entries:+,}{\"existed\":true,\"rel_path\":\"presets/$name\",\"sha256\":\"$(sha "$job_dir/snapshot/presets/$name")\",\"size\":$(stat -c %s "$job_dir/snapshot/presets/$name")}"
done
printf '{"complete":true,"files":[%s],"schema_version":1,"token":"%s"}' "$entries" "$token" > "$job_dir/snapshot_manifest.json"

# The running old version prints its own identity, then waits for handoff-ready.json.
exec 3< <(IMPOSITION_INSTALL_ROOT=$root IMPOSITION_ACTIVATION_TOKEN=$token IMPOSITION_APP_VERSION=$source_version \
  exec "$root/versions/$source_version/印小帮_app.exe")
read -r old_process <&3
echo "old app running: $old_process"

printf '{"created_at_utc":"%s","old_process":%s,"product":"imposition","schema_version":2,"snapshot_manifest_sha256":"%s","source":{"tree_sha256":"%s","version":"%s"},"target":{"activation_host_sha256":"%s","tree_sha256":"%s","version":"%s"},"token":"%s"}' \
  "$(date -u +%Y-%m-%dT%H:%M:%SZ)" "$old_process" "$(sha "$job_dir/snapshot_manifest.json")" \
  "$source_tree" "$source_version" "$(sha "$root/versions/$target_version/activation-host.exe")" \
  "$target_tree" "$target_version" "$token" > "$job_dir/job.json"

cd "$root/versions/$target_version"
code=0
LD_PRELOAD=$here/build/libkernel32.so mono "$root/versions/$target_version/activation-host.exe" \
  --apply-job "$job_dir/job.json" || code=$?
echo "activation-host exit code: $code"
exit "$code"
