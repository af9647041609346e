#!/usr/bin/env bash
# Runs the example against the device stand-in (stubs/DeviceStandIn) on three socat pty pairs,
# then stops what it started, by pid.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q stubs/DeviceStandIn >/dev/null
dotnet build -nologo -v q example >/dev/null
dir=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$dir"' EXIT
for device in modbus fx motor; do
    socat pty,raw,echo=0,link="$dir/$device" pty,raw,echo=0,link="$dir/$device-device" &
    pids+=($!)
done
for device in modbus fx motor; do
    until [ -e "$dir/$device" ] && [ -e "$dir/$device-device" ]; do sleep 0.1; done
done
dotnet stubs/DeviceStandIn/bin/Debug/net10.0/DeviceStandIn.dll "$dir/modbus-device" "$dir/fx-device" "$dir/motor-device" >"$dir/stand-in.log" &
pids+=($!)
until grep -q ready "$dir/stand-in.log"; do sleep 0.1; done
dotnet example/bin/Debug/net10.0/Example.dll "$dir/modbus" "$dir/fx" "$dir/motor"
