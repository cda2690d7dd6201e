#!/usr/bin/env bash
# Runs the program on the stand-in in stubs/ with rules of its own, types keys into it and checks
# which keys reach the app in front.
set -u
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lpthread && cp stubs/libuser32.so stubs/libkernel32.so || exit 1
data=$(mktemp -d)
mkdir -p "$data/SolsavikTools"
# CapsLock → Ctrl; 無変換+H → ←; F1 blocked in chrome
printf '1\t\t00\t0\t14\tA2\n1\t\t1D\t0\t48\t25\n1\tchrome\t00\t0\t70\t\n' > "$data/SolsavikTools/key-remap.txt"
got=$(printf '%s\n' 'fg chrome.exe' '14 down' '14 up' '1D down' '48 down' '48 up' '1D up' '70 down' '70 up' \
  'fg notepad.exe' '70 down' '70 up' exit |
  XDG_DATA_HOME="$data" LD_LIBRARY_PATH=stubs timeout 60 xvfb-run -a mono bin/Debug/net48/NorroTor.exe | grep '^out ')
want=$(printf '%s\n' 'out A2 down' 'out A2 up' 'out 25 down' 'out 25 up' 'out 70 down' 'out 70 up')
if [[ "$got" == "$want" ]]; then echo "1 passed, 0 failed"; exit 0; fi
printf 'remap: got\n%s\nwant\n%s\n' "$got" "$want"
echo "0 passed, 1 failed"
exit 1
