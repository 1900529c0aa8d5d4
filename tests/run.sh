#!/usr/bin/env bash
# Pruebas de Pildora: compila y ejecuta cada trabajo por el Pildora.exe construido, como lo haria el usuario.
set -u
cd "$(dirname "$0")/.."
SRC=src/_origen/v2.6.00/Pildora/Pildora_UsuariosFinales_2026-10-18/Src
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

pass=0 fail=0
for t in test_hash test_list test_no_runtime; do
  if $t; then pass=$((pass + 1)); echo "ok   $t"; else fail=$((fail + 1)); echo "FAIL $t"; fi
done
echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
