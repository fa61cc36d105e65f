#!/usr/bin/env bash
# Stand-in for the product's setup on Windows: usage stubs/setup.sh HOME [MODE [ARG]].
# It gives Mono's machine registry the keys every Windows machine has, lays the product's files
# (stubs/calretix_home, keeping files already there) and the built inst.exe under HOME when MODE
# installs or inst.exe is missing, then runs HOME/programs/inst.exe MODE [ARG] as the setup would
# and exits with its code.
set -u
[ $# -ge 1 ] || { echo "usage: $0 HOME [MODE [ARG]]" >&2; exit 2; }
home=$1; shift
stubs=$(cd "$(dirname "$0")" && pwd)
exe=$stubs/../bin/Release/net48/inst.exe

reg=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine
mkdir -p "$reg/software/wow6432node" "$reg/system/currentcontrolset/control"
values=$reg/system/currentcontrolset/control/values.xml
if ! grep -qs 'name="WaitToKillServiceTimeout"' "$values"; then
    if [ -f "$values" ]; then
        sed -i -e 's|<values/>|<values></values>|' -e 's|</values>|<value name="WaitToKillServiceTimeout" type="string">5000</value></values>|' "$values"
    else
        echo '<values><value name="WaitToKillServiceTimeout" type="string">5000</value></values>' > "$values"
    fi
fi

if [[ ${1:-} == *[Ii]* ]] || [ ! -f "$home/programs/inst.exe" ]; then
    [ -f "$exe" ] || { echo "$exe is missing: build with dotnet build -c Release" >&2; exit 2; }
    mkdir -p "$home/calretix_home" "$home/programs"
    cp -rn "$stubs/calretix_home/." "$home/calretix_home/"
    cp "$exe" "$home/programs/"
fi

cd "$HOME" && PATH="$PATH:$stubs/bin" MONO_IOMAP=all exec mono "$home/programs/inst.exe" "$@"
