#!/usr/bin/env bash
# Runs build/Setup.exe and the BHotel.exe it installs under Mono and Xvfb, with the stand-ins of stubs/.
cd "$(dirname "$0")/.." || exit 1
. stubs/env.sh
tmp=$(mktemp -d); export TMPDIR=$tmp NETSH_RULES=$tmp/netsh-rules   # Setup's log: $tmp/BHotel-setup.log
log=$tmp/BHotel-setup.log; app=$tmp/app; ns=bhtest$$
d=90; while [ -e /tmp/.X$d-lock ]; do d=$((d + 1)); done
Xvfb :$d -nolisten tcp >/dev/null 2>&1 & xvfb=$!; export DISPLAY=:$d
cleanup() {
  # servers started from the temp folders
  for e in /proc/[0-9]*/exe; do [[ $(readlink "$e") == "$tmp"/* ]] && kill -9 "${e//[^0-9]/}"; done 2>/dev/null
  ip netns del $ns 2>/dev/null; kill $xvfb; rm -rf "$tmp"
}
trap cleanup EXIT
for i in $(seq 50); do [ -e /tmp/.X11-unix/X$d ] && break; sleep 0.1; done

setup() { BHOTEL_DIR=$1 timeout 120 mono build/Setup.exe; }
# Waits for the program $1, pressing key $2 in each dialog it shows; returns its exit code, counts in $dialogs.
answer() {
  dialogs=0; local w
  while kill -0 $1 2>/dev/null; do
    w=$(xdotool search --name BHotel 2>/dev/null | head -1)
    if [ -n "$w" ]; then sleep 0.3; xdotool key --window $w $2 2>/dev/null && dialogs=$((dialogs + 1)); fi
    sleep 0.3
  done
  wait $1
}
listening() { ss -Hltn 'sport = :3000' | grep -q "$1"; }
# Puts a program $1 that runs the shell line $2 in $tmp/$1/, to go first on PATH; $tmp/sleep ends with cleanup.
standin() { mkdir -p $tmp/$1; printf '#!/bin/sh\n%s\n' "$2" > $tmp/$1/$1; chmod +x $tmp/$1/$1; }
cp /bin/sleep $tmp/

test_install() {
  BHOTEL_SILENT=1 BHOTEL_NO_START=1 setup $app
  [ -f $app/BHotel.exe ]
  [ -f $app/server/index.js ]
  [ -x $app/runtime/node.exe ]
  grep -q 'Распаковано файлов: 3' $log
  grep -q 'Встроенный Node.js: v22' $log
  # a PowerShell that fills its error pipe, then one that hangs: the check ends and the install goes on
  standin powershell.exe 'head -c 100000 /dev/zero >&2'
  PATH=$tmp/powershell.exe:$PATH BHOTEL_SILENT=1 BHOTEL_NO_START=1 setup $app
  grep -q 'PowerShell для печати чеков: есть' $log
  standin powershell.exe "exec $tmp/sleep 100"
  PATH=$tmp/powershell.exe:$PATH BHOTEL_SILENT=1 BHOTEL_NO_START=1 setup $app
  grep -q 'PowerShell для печати чеков: ошибка' $log
}

test_update() {
  (cd $app && exec runtime/node.exe -e 'setInterval(() => {}, 1000)') & local pid=$!
  mkdir -p $app/data; echo guest > $app/data/keep
  BHOTEL_SILENT=1 BHOTEL_NO_START=1 setup $app
  sleep 0.5; [[ ! -e /proc/$pid || $(cut -d' ' -f3 /proc/$pid/stat) == Z ]]
  [ "$(cat $app/data/keep)" = guest ]
}

test_cancel() {
  local rc=0; BHOTEL_NO_START=1 setup $tmp/cancelled & answer $! Escape || rc=$?
  [ $rc = 2 ]
  [ ! -e $tmp/cancelled ]
}

test_edge_offer() {
  mkdir -p $tmp/xdg/Microsoft/WindowsApps; ln -s "$PWD/stubs/winget.exe" $tmp/xdg/Microsoft/WindowsApps/
  (unset ProgramFiles; XDG_DATA_HOME=$tmp/xdg BHOTEL_NO_START=1 setup $tmp/edge) & answer $! Return
  grep -q 'Установка Edge через winget: код 0' $log
  grep -q 'Браузер для окна программы: .*msedge.exe' $log
}

test_failure() {
  touch $tmp/file
  local rc=0; BHOTEL_SILENT=1 setup $tmp/file/BHotel || rc=$?
  [ $rc = 1 ]
  grep -q 'ОШИБКА' $log
}

test_start() {
  local out; out=$(timeout 60 mono $app/BHotel.exe)
  curl -fsS --noproxy '*' http://127.0.0.1:3000/manifest.json >/dev/null
  [[ $out == *'<h1>BHotel</h1>'* ]]
  out=$(timeout 60 mono $app/BHotel.exe)
  [[ $out == *'<h1>BHotel</h1>'* ]]
  [ "$(grep -c 'BHotel server on http://127.0.0.1:3000' $app/data/server.log)" = 1 ]
}

test_stop() {
  listening 127.0.0.1:3000
  timeout 60 mono $app/BHotel.exe --stop
  for i in $(seq 20); do listening :3000 || return 0; sleep 0.25; done; return 1
}

test_errors() {
  mkdir -p $tmp/alone; cp build/BHotel.exe $tmp/alone/
  local rc=0; timeout 60 mono $tmp/alone/BHotel.exe & answer $! Return || rc=$?
  [ $rc = 1 ]
  [ $dialogs -ge 1 ]
  # a server that does not come up
  mkdir $tmp/alone/server; echo 'process.exit(1)' > $tmp/alone/server/index.js
  rc=0; timeout 60 mono $tmp/alone/BHotel.exe & answer $! Return || rc=$?
  [ $rc = 1 ]
  [ $dialogs -ge 1 ]
}

test_network() {
  ip netns add $ns
  ip netns exec $ns sh -ec 'ip link add bh0 type veth peer name bh1; ip link set lo up; ip link set bh1 up
    ip addr add 10.231.0.2/24 dev bh0; ip link set bh0 up; ip route add default via 10.231.0.1'
  ip netns exec $ns timeout 60 mono $app/BHotel.exe >/dev/null
  ip netns exec $ns ss -Hltn 'sport = :3000' | grep -q 127.0.0.1:3000
  ip netns exec $ns timeout 60 mono $app/BHotel.exe --network >/dev/null & answer $! Return
  [ $dialogs -ge 1 ]
  grep -q 'name=BHotel .*localport=3000' $NETSH_RULES
  ip netns exec $ns ss -Hltn 'sport = :3000' | grep -q 0.0.0.0:3000
  ip netns exec $ns curl -fsS http://10.231.0.2:3000/manifest.json >/dev/null
  # a netsh that hangs: the firewall step gives up and the network mode goes on
  standin netsh "exec $tmp/sleep 100"
  local rc=0; PATH=$tmp/netsh:$PATH ip netns exec $ns timeout 60 mono $app/BHotel.exe --network >/dev/null & answer $! Return || rc=$?
  [ $rc = 0 ]
  ip netns exec $ns timeout 60 mono $app/BHotel.exe --stop
}

pass=0; failed=0
for t in install update cancel edge_offer failure start stop errors network; do
  (set -eE; trap 'echo "  line $LINENO: $BASH_COMMAND"' ERR; test_$t) > $tmp/out 2>&1
  if [ $? = 0 ]; then pass=$((pass + 1)); echo "ok     $t"; else failed=$((failed + 1)); echo "FAILED $t"; cat $tmp/out; fi
done
echo "$pass passed, $failed failed"
[ $failed = 0 ]
