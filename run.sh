#!/usr/bin/env bash
# Runs the VersaPad tray program under Mono off Windows, with the stand-ins of stubs/ (see README.md).
#   ./run.sh test    builds, then runs the tests on an Xvfb display of their own
#   ./run.sh start   starts the built program as a user would, on $DISPLAY or on an Xvfb with trayer
# As root, the program runs as the user nobody: Mono counts root as LocalSystem, for which it does nothing.
set -euo pipefail
cd "$(dirname "$0")"
repo=$PWD
mode=${1:-}
[[ $mode == test || $mode == start ]] || { echo "usage: $0 test|start" >&2; exit 2; }

if [[ $mode == test ]]; then
  dotnet build tests/VersaPadSysTray.Tests.csproj
  state=$(mktemp -d)
else
  state=${VERSAPAD_STATE:-/tmp/versapad}
fi
mkdir -p "$state/home" "$state/path"
ln -sf "$repo/stubs/window-switcher" "$state/path/shell:::{3080f90E-D7AD-11D9-BD98-0000947B0257}"
as_user=(env HOME="$state/home" PATH="$state/path:$PATH" MONO_REGISTRY_PATH="$state/machine" VERSAPAD_DRIVER_PIPE="$state/IEVP")
if [[ $(id -u) == 0 ]]; then
  chown -R nobody "$state"
  chmod 755 "$state"
  as_user=(runuser -u nobody -- "${as_user[@]}")
fi

children=()
trap 'kill "${children[@]}" 2>/dev/null; [[ $mode == start ]] || rm -rf "$state"' EXIT
if [[ $mode == test || -z ${DISPLAY:-} ]]; then
  n=90
  while [[ -e /tmp/.X$n-lock ]]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1024x768x24 >/dev/null 2>&1 & children+=($!)
  export DISPLAY=":$n"
  sleep 1
  [[ $mode == start ]] && { trayer >/dev/null 2>&1 & children+=($!); }
fi

if [[ $mode == test ]]; then
  "${as_user[@]}" VERSAPAD_STUB_LOG="$state/stub.log" mono bin/xunit.console.exe bin/VersaPadSysTray.Tests.dll -noappdomain
  exit
fi

# the values the installer writes, where they are missing
"${as_user[@]}" csharp -e '
  var machine = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TordaVo\VersaPad");
  if (machine.GetValue("HWVersion") == null) machine.SetValue("HWVersion", 3);
  var user = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TordaVo\VersaPad");
  if (user.GetValue("Show systray icon") == null) user.SetValue("Show systray icon", "1");
  if (user.GetValue("VersaPad Enable") == null) user.SetValue("VersaPad Enable", "1");'
[[ -p $state/IEVP ]] || "${as_user[@]}" mkfifo "$state/IEVP"
echo "display: $DISPLAY; the driver's pipe: $state/IEVP (write gesture bytes into it); registry: $state/home/.mono/registry and $state/machine"
"${as_user[@]}" ${VERSAPAD_STUB_LOG:+VERSAPAD_STUB_LOG="$VERSAPAD_STUB_LOG"} mono bin/VersaPadSysTray.exe
