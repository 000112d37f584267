#!/usr/bin/env bash
# Start commands: prepares a sample game folder from the stand-ins in stubs/ and starts a program in it.
#   stubs/start.sh play [update|ready|fail|autopatch|repair] [play.exe arguments...]
#   stubs/start.sh projector   (src/Habbo/Program.cs)
#   stubs/start.sh launcher [update|current|bad|down] [--preview out.png | --smoke out.txt]
#   stubs/start.sh settings   (src/AutoPatcher's FrmSettings over a sample game ini folder)
#   stubs/start.sh mu [update|selfupdate|down]   then type the page's messages, e.g. {"action":"ready"}
# Everything it starts listens on 127.0.0.1 only; folders go under .run/ (RUN_DIR to change).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-$root/.run}
program=${1:?program}; shift || true
cfg=Debug
bin() { echo "$root/$1/bin/$cfg/net48/$2"; }
[ -f "$(bin stubs/StartRecorder StartRecorder.exe)" ] || dotnet build "$root/Launchers.slnx" -c $cfg >/dev/null
[ -f "$root/stubs/native/libwin32stub.so" ] || gcc -shared -fPIC -O2 -o "$root/stubs/native/libwin32stub.so" "$root/stubs/native/win32stub.c"
export MONO_IOMAP=all LD_PRELOAD="$root/stubs/native/libwin32stub.so"
display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }
# serve FOLDER: a plain HTTP host for the folder on 127.0.0.1; sets $http_port
serve() { http_port=$(free_port); (cd "$1" && exec python3 -m http.server "$http_port" --bind 127.0.0.1 >/dev/null 2>&1) & pids+=($!); sleep 0.5; }
recorder() { mkdir -p "$(dirname "$1")"; cp "$(bin stubs/StartRecorder StartRecorder.exe)" "$1"; }
# The launcher starts the relative path System32\WindowsPowerShell\v1.0\powershell.exe: under
# MONO_IOMAP Mono checks it as System32/WindowsPowerShell/v1.0/powershell.exe and runs it by its
# literal name, so the wrapper goes under both.
install_powershell_wrapper() {
  mkdir -p "$1/System32/WindowsPowerShell/v1.0"
  cp "$root/stubs/powershell-wrapper.sh" "$1/System32/WindowsPowerShell/v1.0/powershell.exe"
  ln -sf "System32/WindowsPowerShell/v1.0/powershell.exe" "$1/System32\WindowsPowerShell\v1.0\powershell.exe"
}
show_started() { find "$1" -name started.txt -exec sh -c 'echo "== $1"; cat "$1"' _ {} \; ; }

case "$program" in
play)
  scenario=${1:-update}; shift || true
  game=$run/play/game; content=$run/play/content
  rm -rf "$run/play"; mkdir -p "$game" "$content/patches"
  cp "$(bin src/PlayCheck play.exe)" "$game/"
  recorder "$game/PlayMain.exe"
  echo 1000 > "$game/version.dat"
  options=""
  case "$scenario" in
    update)
      mkdir -p "$game/AutoPatch/7z" "$run/play/build/data"
      cp "$root/stubs/7z-wrapper.sh" "$game/AutoPatch/7z/7z.exe"
      echo "patched by 1001" > "$run/play/build/data/patched.txt"; echo 1001 > "$run/play/build/version.dat"
      (cd "$run/play/build" && 7z a -bd "$content/patches/1001.7z" . >/dev/null) ;;
    autopatch)
      recorder "$game/AutoPatch.exe"
      echo 1001 > "$run/play/version.dat"; (cd "$run/play" && 7z a -bd "$content/patches/1001.7z" version.dat >/dev/null) ;;
    fail) options="--maintenance" ;;
    repair)
      mkdir -p "$content/repair/en/data" "$game/data"
      echo "good copy" > "$content/repair/en/data/file.txt"; echo "damaged" > "$game/data/file.txt"
      echo "$(sha256sum "$content/repair/en/data/file.txt" | cut -d' ' -f1)|10|data/file.txt" > "$content/repair/en/manifest.txt" ;;
    ready) ;;
  esac
  serve "$content"
  control_port=$(free_port)
  mono "$(bin stubs/PatchServer PatchServer.exe)" --port "$control_port" --patches "$content/patches" --host "127.0.0.1:$http_port" --path patches \
    --repair "http://127.0.0.1:$http_port/repair/{lang}/manifest.txt" $options > "$run/play/patch-server.log" & pids+=($!)
  sleep 1
  echo "127.0.0.1 $control_port" > "$game/AutoPatch.dat"
  display mono "$game/play.exe" "$@"
  sleep 2
  echo "version.dat: $(cat "$game/version.dat")"; cat "$run/play/patch-server.log"; show_started "$game" ;;
projector)
  rm -rf "$run/projector"; mkdir -p "$run/projector"
  cp "$(bin src/Habbo Habbo.exe)" "$run/projector/"
  recorder "$run/projector/PJ101/SPR.exe"
  (cd "$run/projector" && mono Habbo.exe)
  sleep 2; show_started "$run/projector" ;;
launcher)
  scenario=${1:-update}; shift || true
  client=$run/launcher/client; content=$run/launcher/server
  rm -rf "$run/launcher"; mkdir -p "$client" "$content/data"
  pwsh=$(command -v pwsh || echo "$root/.tools/pwsh/pwsh")
  [ -x "$pwsh" ] || dotnet tool install --tool-path "$root/.tools/pwsh" PowerShell --version 7.6.10 >/dev/null
  cp "$(bin src/Launcher Launcher.exe)" "$client/"
  install_powershell_wrapper "$client"
  recorder "$client/Conquer.exe"
  echo "map data" > "$content/data/map.dat"; echo "client config" > "$content/config.ini"
  (cd "$content" && sha256sum data/map.dat config.ini > files.txt)
  case "$scenario" in
    update) echo "damaged" > "$client/config.ini" ;;
    current) cp -r "$content/data" "$content/config.ini" "$client/" ;;
    bad) echo "not what the list says" > "$content/config.ini" ;;
  esac
  serve "$content"
  [ "$scenario" = down ] && http_port=$(free_port)
  (cd "$client" && PWSH="$pwsh" LAUNCHER_UPDATE_URL="http://127.0.0.1:$http_port/" display mono Launcher.exe "$@")
  show_started "$client" ;;
settings)
  game=$run/settings
  rm -rf "$game"; mkdir -p "$game/ini"
  cp "$(dirname "$(bin src/AutoPatcher AutoPatcher.exe)")"/*.{exe,dll,config} "$game/"
  printf '[startDX9]\nenable=1\n' > "$game/ini/startFail.ini"
  printf '[ScreenMode]\nScrWidth=1024\nScrHeight=768\nFullScrType=1\n' > "$game/ini/GameSetup.ini"
  printf '[Start]\nFps=1\n' > "$game/Config.cfg"
  (cd "$game" && display mono AutoPatcher.exe)
  for f in Config.cfg ini/startFail.ini ini/GameSetup.ini; do echo "== $f"; cat "$game/$f"; done ;;
mu)
  # Runs in a network namespace with only loopback (as root): the launcher's own fallback
  # connect target is a real host name.
  if [ "${MU_ISOLATED:-}" != 1 ] && [ "$(id -u)" = 0 ]; then
    exec env MU_ISOLATED=1 unshare -n bash -c 'ip link set lo up && exec "$0" mu "$@"' "$0" "$@"
  fi
  scenario=${1:-update}; shift || true
  app=$run/mu/client; content=$run/mu/server
  rm -rf "$run/mu"; mkdir -p "$app" "$content/client/Data"
  cp "$(dirname "$(bin src/MuLauncher MuLauncher.exe)")"/*.{exe,dll,config} "$app/"
  recorder "$app/Main.exe"
  echo "model data" > "$content/client/Data/monster.bmd"; echo "welcome" > "$content/client/readme.txt"
  printf '[Window]\nWindowed=1\nWidth=1280\nHeight=1024\n' > "$app/config.ini"
  python3 - "$content" "$scenario" "$(bin stubs/StartRecorder StartRecorder.exe)" <<'PY'
import hashlib, json, shutil, sys
content, scenario, recorder = sys.argv[1:4]
files = []
for path in ["Data/monster.bmd", "readme.txt"]:
    data = open(content + "/client/" + path, "rb").read()
    files.append({"path": path.replace("/", "\\"), "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)})
json.dump({"version": "1.2", "connectIp": "127.0.0.1", "connectPort": 44406, "files": files}, open(content + "/manifest.json", "w"))
json.dump({"items": [{"title": "Season 2 is live", "date": "2026-12-01", "text": "New maps and events."}]}, open(content + "/news.json", "w"))
launcher = {"version": "1.0.0", "sha256": "", "url": ""}
if scenario == "selfupdate":
    shutil.copy(recorder, content + "/PLAY.exe")
    launcher = {"version": "9.0.0", "sha256": hashlib.sha256(open(recorder, "rb").read()).hexdigest(), "url": ""}
json.dump(launcher, open(content + "/launcher.json", "w"))
PY
  serve "$content"
  [ "$scenario" = down ] && http_port=$(free_port)
  echo "type the page's messages, one JSON line each, e.g. {\"action\":\"ready\"}; Ctrl-D ends" >&2
  (cd "$app" && MULAUNCHER_BASE_URL="http://127.0.0.1:$http_port" display mono MuLauncher.exe)
  show_started "$app" ;;
*) echo "unknown program: $program" >&2; exit 2 ;;
esac
