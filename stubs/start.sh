#!/usr/bin/env bash
# Tries the launcher against the stand-ins: builds them, lays out a sample release in FUFU_STUB_DIR
# (default /tmp/fufu-stub), starts stubs/update-server.py and the launcher with its three settings.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${FUFU_STUB_DIR:-/tmp/fufu-stub}
release=$work/release
mkdir -p "$release/app" "$release/resources" "${XDG_DESKTOP_DIR:-$HOME/Desktop}"
dotnet build "$here/../src" -nologo -v q
cp "$here/../src/bin/Debug/net48/launcher.exe" "$release/launcher.exe"
# Built once and then kept, so a restart serves the same patch.
[ -f "$release/7z.exe" ] || mcs -out:"$release/7z.exe" "$here/7z.cs"
[ -f "$release/app/soltemex.exe" ] || mcs -r:System.Windows.Forms -out:"$release/app/soltemex.exe" "$here/soltemex.cs"
echo "stand-in: 7-Zip's library lives in Debian's 7z" > "$release/7z.dll"
for name in config.ini data.pak readme.txt; do [ -f "$release/app/$name" ] || echo "$name" > "$release/app/$name"; done
[ -f "$release/resources/base.dat" ] || head -c 20000000 /dev/urandom > "$release/resources/base.dat"
python3 "$here/update-server.py" "$release" "$@" > "$work/server.env" &
server=$!
trap 'kill $server' EXIT
until grep -q FUFU_UPDATE_KEY "$work/server.env"; do kill -0 $server; sleep 0.2; done
source "$work/server.env"
echo "update server on $FUFU_UPDATE_HOSTS; install into a new folder such as $work/game"
launch=(mono "$here/../src/bin/Debug/net48/launcher.exe")
[ -n "${DISPLAY:-}" ] || launch=(xvfb-run -a "${launch[@]}")
"${launch[@]}"
