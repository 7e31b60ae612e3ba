#!/usr/bin/env bash
# Starts XBoxVideoPush here, with its stand-ins: the organisation server (static files in
# stubs/server), MiniWeb (the same server over the video folder on port 8000) and two consoles
# (stubs/renderer, "Station 1" and "Station 2"). Settings go into a Mono registry folder of the run
# and point every URL at 127.0.0.1. What it starts is stopped when the program exits.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
run=${BELVINIA_RUN:-$(mktemp -d /tmp/xboxvideopush.XXXXXX)}
mkdir -p "$run/video" "$run/config" "$run/registry/LocalMachine/software/belvinia/xboxvideopush"
dotnet build "$top/XBoxVideoPush/XBoxVideoPush.csproj" -nologo -v q >/dev/null
dotnet build "$top/stubs/renderer/Renderer.csproj" -nologo -v q >/dev/null

cat > "$run/registry/LocalMachine/software/belvinia/xboxvideopush/values.xml" <<VALUES
<values>
<value name="slidesurl" type="string">http://127.0.0.1:8001/slides.json</value>
<value name="stationsurl" type="string">http://127.0.0.1:8001/stations.json</value>
<value name="SWLogUrl" type="string">http://127.0.0.1:8001/log/{0}</value>
<value name="videofolderurl" type="string">http://127.0.0.1:8000/</value>
<value name="videofolderpath" type="string">$run/video</value>
<value name="fps" type="int">${FPS:-2}</value>
</values>
VALUES

export MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" XDG_CONFIG_HOME="$run/config"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null' EXIT
python3 -m http.server 8001 --bind 127.0.0.1 --directory "$top/stubs/server" >"$run/server.log" 2>&1 & pids+=($!)
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$run/video" >"$run/miniweb.log" 2>&1 & pids+=($!)
mono "$top/stubs/renderer/bin/Debug/net48/Renderer.exe" "Station 1" 8101 & pids+=($!)
mono "$top/stubs/renderer/bin/Debug/net48/Renderer.exe" "Station 2" 8102 & pids+=($!)
echo "run folder: $run (video/, registry/, config/BelviNia/XBoxVideoPush/ holds slideshow.xml and, under the version, error.log)"

app="$top/XBoxVideoPush/bin/Debug/net48/XBoxVideoPush.exe"
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a mono "$app"; else mono "$app"; fi
