#!/usr/bin/env bash
# Starts MineLin against the source stand-in (stubs/FrogServer): builds, starts the stand-in, a session bus with an
# unlocked keyring (the system vault PlatformSecretStore reaches through secret-tool; an empty keyring password
# would make gnome-keyring ask through a prompt), and the program, under Xvfb
# when there is no display. Arguments go to the program (e.g. --diagnose-engine).
set -euo pipefail
cd "$(dirname "$0")"
port="${FROG_PORT:-8765}"
flock /tmp/minelin.lock dotnet build MineLin.sln -v q -nologo >/dev/null
dotnet stubs/FrogServer/bin/Debug/net10.0/FrogServer.dll --port "$port" >/dev/null &
stub=$!
trap 'kill $stub ${xvfb:-} 2>/dev/null || true' EXIT
export MINELIN_SOURCE="${MINELIN_SOURCE:-http://127.0.0.1:$port}"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY="${MINELIN_DISPLAY:-:99}"
  Xvfb "$DISPLAY" -screen 0 1600x900x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  sleep 1
fi
dbus-run-session -- bash -c 'printf minelin | gnome-keyring-daemon --unlock --components=secrets >/dev/null; exec dotnet MineLin.Desktop/bin/Debug/net10.0/MineLin.dll "$@"' minelin "$@"
