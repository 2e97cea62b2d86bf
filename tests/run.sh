#!/usr/bin/env bash
# Builds Setup.exe and runs it as a user would, each test in a fresh HOME, under Xvfb.
# Prints "N passed, N failed" and exits non-zero when any test fails.
cd "$(dirname "$0")/.."
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1024x768x24" bash "$0"
dotnet build src/Setup.csproj -c Release -nologo -v q || exit 1
SETUP=$PWD/src/bin/Release/net48/Setup.exe
export PATH="$PWD/stubs:$PATH"  # taskkill.exe's stand-in
ROOT=.local/share/Programs  # Mono's per-user Programs folder, below HOME
DATA=.config/"Avenger Pro"  # Mono's ApplicationData folder of the app, below HOME

# Waits up to 20 s for a window whose name matches the regex $1 and prints its id.
win() { timeout 20 xdotool search --sync --limit 1 --name "$1"; }
click() { local w; w=$(win "$1") && xdotool mousemove --window "$w" 5 5 click 1; }
# How many lines of the install log match $1.
logged() { grep -c "$1" "$HOME/$ROOT/AvengerPro-install.log"; }
# Waits up to 20 s for process $1 to end.
gone() { for i in $(seq 40); do kill -0 "$1" 2>/dev/null || return 0; sleep 0.5; done; return 1; }

test_silent() {
  mkdir -p "$HOME/$DATA" && touch "$HOME/$DATA/settings.json"
  mono "$SETUP" /S
  T=$HOME/$ROOT/AvengerPro
  [ -f "$T/Avenger Pro.exe" ] && cmp "$T/docs/readme.txt" stubs/app/docs/readme.txt
  grep -qxF "rmdir /S /Q \"$T\"" "$HOME/$ROOT/AvengerPro-uninstall.bat"
  reg=$(tr -d '\n' < "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/avengerpro/values.xml")
  [[ $reg == *'"DisplayName"type="string">Avenger Pro<'* ]]
  [[ $reg == *"\"InstallLocation\"type=\"string\">$T<"* ]]
  [[ $reg == *"\"UninstallString\"type=\"string\">&quot;$HOME/$ROOT/AvengerPro-uninstall.bat&quot;<"* ]]
  echo changed > "$T/docs/readme.txt"
  mono "$SETUP" /S
  cmp "$T/docs/readme.txt" stubs/app/docs/readme.txt
  [ "$(logged 'silent install complete successfully')" = 2 ]
  [ -f "$HOME/$DATA/settings.json" ]
}

test_target() {
  mono "$SETUP" /S "/dir=\"$HOME/a/\""
  [ -f "$HOME/a/AvengerPro/Avenger Pro.exe" ]
  mono "$SETUP" /S "/D=$HOME/b/avengerpro"
  [ -f "$HOME/b/avengerpro/Avenger Pro.exe" ]
  mono "$SETUP" /S /D=ab "/DIR=$HOME/c"
  [ -f "$HOME/c/AvengerPro/Avenger Pro.exe" ] && [ ! -e "$HOME/$ROOT/AvengerPro" ]
}

test_cleardata() {
  mkdir -p "$HOME/$DATA/cache"
  touch "$HOME/$DATA/"{settings.json,cache/ocean-license.json,TOXIC-license.json,avenger-license.json,ocean-license.json}
  mono "$SETUP" /S /CLEARDATA
  [ "$(LC_ALL=C ls "$HOME/$DATA" | tr '\n' ' ')" = "TOXIC-license.json avenger-license.json ocean-license.json " ]
}

test_failure() {
  touch "$HOME/file"
  rc=0; mono "$SETUP" /S "/DIR=$HOME/file/sub" || rc=$?
  [ $rc = 1 ] && [ "$(logged 'SILENT SETUP ERROR')" = 1 ]
  mono "$SETUP" "/DIR=$HOME/file/sub" & pid=$!
  click '^Install$'
  win '^FAILED: ' && click '^OK$' && gone $pid
}

test_window() {
  mono "$SETUP" & pid=$!
  win '^Ready\.$'
  click '^Install$' && click '^No$' && gone $pid
  [ -f "$HOME/$ROOT/AvengerPro/Avenger Pro.exe" ] && [ -z "$(pgrep -f 'Avenger Pro\.exe')" ]
  mkdir -p "$HOME/$DATA/cache" && touch "$HOME/$DATA/"{cache/x,ocean-license.json}
  mono "$SETUP" /CLEARDATA & pid=$!
  click '^Install$' && click '^Yes$' && gone $pid
  win '^Avenger Pro$' && kill "$(pgrep -f 'Avenger Pro\.exe')"
  [ "$(logged 'gui install complete')" = 2 ] && [ "$(ls "$HOME/$DATA")" = ocean-license.json ]
}

test_running_app_closed() {
  mono "$SETUP" /S
  mono "$HOME/$ROOT/AvengerPro/Avenger Pro.exe" & pid=$!
  win '^Avenger Pro$'
  mono "$SETUP" /S
  gone $pid && [ "$(logged 'silent install complete successfully')" = 2 ]
}

pass=0 failed=0
for t in test_silent test_target test_cleardata test_failure test_window \
    test_running_app_closed; do
  export HOME=$(mktemp -d)
  ( set -ex; $t ) > "$HOME/test.out" 2>&1
  if [ $? = 0 ]; then pass=$((pass + 1)); echo "ok   $t"
  else failed=$((failed + 1)); echo "FAIL $t"; cat "$HOME/test.out"; fi
  pkill -f "$SETUP|Avenger Pro\.exe"
  rm -rf "$HOME"
done
echo "$pass passed, $failed failed"
[ $failed = 0 ]
