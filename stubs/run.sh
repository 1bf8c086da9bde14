#!/usr/bin/env bash
# Starts the player with its stand-ins: builds it and the device stand-ins, starts the cloud
# stand-in on a free loopback port (CloudUrl in settings.ini points at it), installs the Prism
# stand-in under ToolsDir, and puts basic_pitch on PYTHONPATH. Logs go to $PT_LOGS (default /tmp/pritatia).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
logs=${PT_LOGS:-/tmp/pritatia}
mkdir -p "$logs"
make -s -C "$top/stubs"
dotnet build -v q -nologo "$top/src/PritaTia.csproj" >/dev/null
root="${XDG_DATA_HOME:-$HOME/.local/share}/PrecisionMIDI"
mkdir -p "$root/tools/prism"
cp "$top/stubs/prism/prism_predict.py" "$root/tools/prism/"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$top/stubs/cloud_server.py" "$port" "${PT_CLOUD_DATA:-$logs/cloud}" --admin "${PT_ADMIN:-admin-token}" --invite "${PT_INVITE:-invite-key}" >"$logs/cloud.log" 2>&1 &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT
python3 - "$root/settings.ini" "http://127.0.0.1:$port/beldara" <<'PY'
import os, sys
path, url = sys.argv[1], sys.argv[2]
lines = open(path, encoding="utf-8").read().splitlines() if os.path.exists(path) else []
keep = [l for l in lines if not l.startswith("CloudUrl=") and not l.startswith("PythonExe=")]
py = [l for l in lines if l.startswith("PythonExe=") and l.strip() != "PythonExe="] or ["PythonExe=python3"]
open(path, "w", encoding="utf-8").write("\n".join(keep + ["CloudUrl=" + url] + py) + "\n")
PY
for i in $(seq 50); do python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/beldara/ping')" 2>/dev/null && break; sleep 0.1; done
export LD_LIBRARY_PATH="$top/stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PYTHONPATH="$top/stubs${PYTHONPATH:+:$PYTHONPATH}"
export WINMM_LOG="$logs/winmm.log" USER32_LOG="$logs/user32.log" MONO_IOMAP=all
mono "$top/src/bin/Debug/net48/PritaTia.exe" "$@"
