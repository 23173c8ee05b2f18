#!/usr/bin/env bash
# Starts the launcher as a user would, here: builds it and the stand-ins, serves the stand-in app as
# release 1.0.0 from the stand-in update server on 127.0.0.1 (port $PORT, 8765 by default), runs
# the launcher pointed at it with the switches given (/selftest, /pace:N, /uninstall), and ends the
# server when the launcher has closed. The start-menu links land in the working folder.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
port=${PORT:-8765}
for p in src stubs/UpdateServer stubs/UserApp; do
    dotnet msbuild "$top/$p" -restore -nologo -v:q
done
work=$(mktemp -d)
mkdir "$work/app"
cp "$top/stubs/UserApp/bin/Debug/net48/COM-JALVOLIN User.exe" "$work/app/"
mono "$top/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$work/www" "$port" 1.0.0 "$work/app" > "$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$work"' EXIT
until grep -q '^serving' "$work/server.log"; do
    kill -0 $server 2>/dev/null || { cat "$work/server.log"; exit 1; }
    sleep 0.2
done
PATH="$top/stubs:$PATH" COM_JALVOLIN_MANIFEST="http://127.0.0.1:$port/update/version.json" \
    mono "$top/src/bin/Debug/net48/COM-JALVOLIN.exe" "$@"
