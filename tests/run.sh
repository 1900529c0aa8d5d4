#!/usr/bin/env bash
# Pruebas de Pildora: compila y ejecuta cada trabajo por el Pildora.exe construido, como lo haria el usuario.
set -u
cd "$(dirname "$0")/.."
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
SRC=src/Pildora
EXE=$PWD/$SRC/bin/Release/net48/Pildora.exe
T=$(mktemp -d); trap 'rm -rf "$T"' EXIT
dotnet build "$SRC/Pildora.csproj" -c Release -nologo -v q || exit 1

test_hash() {
  mono "$EXE" --hash "$T/hash.txt" &&
    printf '%s\n' "$(sha256sum "$SRC/pill.html" | cut -c1-64 | tr a-f A-F)" | cmp - "$T/hash.txt"
}

test_list() {
  mono "$EXE" --list "$T/res.txt" && [ "$(wc -l < "$T/res.txt")" = 5 ] || return 1
  for r in pill.html fondo.jpg v2core.dll v2winforms.dll v2loader.dll; do
    grep -qE "^$r	[1-9][0-9]* bytes$" "$T/res.txt" || return 1
  done
}

test_no_runtime() {
  PELNOTIX_TEST_NO_RUNTIME=1 mono "$EXE" --test tests/ref.js "$T/out.txt"
  [ $? = 5 ] && head -1 "$T/out.txt" | grep -q '^FATAL runtime: no-runtime'
}

# Chromium (el runtime aqui) no debe quedar vivo cuando el programa termina.
chromium_gone() {
  for _ in $(seq 50); do pgrep -f PildoraContainer > /dev/null || return 0; sleep 0.2; done
  return 1
}

test_start_failures() {
  TMPDIR=/dev/null/x mono "$EXE" --test tests/ref.js "$T/loader.txt"
  [ $? = 5 ] && grep -q '^FATAL loader: ' "$T/loader.txt" || return 1
  PATH=/nonexistent "$(command -v mono)" "$EXE" --test tests/ref.js "$T/runtime.txt"
  [ $? = 5 ] && grep -q '^FATAL runtime: .*Chromium' "$T/runtime.txt"
}

test_in_page() {
  mono "$EXE" --test tests/ref.js "$T/out.txt" "$T/shot.png" || return 1
  for l in 'WAIT_LOCAL=R|' 'PASS=8/9' 'MISMATCHES=1' 'MISMATCH_LIST=normal renta fija ' 'UI_ACCEPT=true' \
      'DIRECT_search_setEqual=true' 'JS_ERRORS=0' 'REQ_8793=0' 'FONDO_SERVED=True'; do
    grep -qF "$l" "$T/out.txt" || { echo "  falta $l"; return 1; }
  done
  file "$T/shot.png" | grep -q 'PNG image' && chromium_gone
}

# La ventana: la pagina pintada; al pulsar en la busqueda y teclear, la lista cambia.
test_window() {
  mono "$EXE" & local pid=$! w= n=0 changed=0
  for _ in $(seq 60); do
    w=$(xdotool search --name 'Pildora Autonoma' | head -1)
    [ -n "$w" ] && import -window "$w" "$T/win.png" 2> /dev/null &&
      n=$(convert "$T/win.png" -format %k info:) && [ "$n" -gt 1 ] && break
    sleep 0.5
  done
  xdotool mousemove --window "$w" 500 80 click 1 type --delay 50 'volatilidad'
  sleep 1.5
  import -window "$w" "$T/typed.png"
  changed=$(compare -metric AE -fuzz 10% "$T/win.png" "$T/typed.png" null: 2>&1)
  kill "$pid"; wait "$pid"
  [ "$n" -gt 1 ] && [ "${changed%% *}" -gt 5000 ] && chromium_gone
}

pass=0 fail=0
for t in test_hash test_list test_no_runtime test_start_failures test_in_page test_window; do
  if $t; then pass=$((pass + 1)); echo "ok   $t"; else fail=$((fail + 1)); echo "FAIL $t"; fi
done
echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
