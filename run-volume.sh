#!/usr/bin/env bash
# Starts the BelviNia Volume Service here on port ${PORT:-8088}, with the stand-in audio sessions
# named in BELVINIA_AUDIO_SESSIONS (music and video by default) and python3's http.server on
# 127.0.0.1:8000 over the PreFetch folder as MiniWeb's stand-in. Settings go into a Mono registry
# folder of the run. What it starts is stopped when the service exits.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
run=${BELVINIA_RUN:-$(mktemp -d /tmp/belvinia-volume.XXXXXX)}
mkdir -p "$run/htdocs" "$run/config" "$run/registry/LocalMachine/software/belvinia/volume/prefetch"
dotnet build "$top/BelviNia.Volume/BelviNia.Volume.csproj" -nologo -v q >/dev/null

cat > "$run/registry/LocalMachine/software/belvinia/volume/values.xml" <<VALUES
<values>
<value name="port" type="int">${PORT:-8088}</value>
<value name="SWLogUrl" type="string">http://127.0.0.1:8000/log/{0}</value>
</values>
VALUES
cat > "$run/registry/LocalMachine/software/belvinia/volume/prefetch/values.xml" <<VALUES
<values>
<value name="Folder" type="string">$run/htdocs</value>
<value name="Uri" type="string">http://127.0.0.1:8000/</value>
</values>
VALUES

export MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" XDG_CONFIG_HOME="$run/config"
export BELVINIA_AUDIO_SESSIONS=${BELVINIA_AUDIO_SESSIONS:-music,video}
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null' EXIT
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$run/htdocs" >"$run/miniweb.log" 2>&1 & pids+=($!)
echo "run folder: $run (htdocs/ is the PreFetch folder, registry/ the settings)"

app="$top/BelviNia.Volume/bin/Debug/net48/BelviNia.Volume.exe"
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a mono "$app"; else mono "$app"; fi
