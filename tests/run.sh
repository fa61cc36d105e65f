#!/usr/bin/env bash
# Builds inst.exe and runs it only through stubs/setup.sh, as the setup would; each test has its
# own folder for the install home, HOME and MONO_REGISTRY_PATH. Needs an X display (xvfb-run -a).
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
passed=0 failed=0

check() { # check DESCRIPTION COMMAND...
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

fresh() { # a new test folder: $t, with HOME and MONO_REGISTRY_PATH in it and the home at $t/calretix
    t=$(mktemp -d); h=$t/calretix; d=$h/calretix_home
    mkdir -p "$t/user" "$t/registry"
    export HOME=$t/user MONO_REGISTRY_PATH=$t/registry
}

run() { stubs/setup.sh "$h" "$@" >>"$t/out.txt" 2>&1; }

# 1. Bad calls: no argument, and I with no home
fresh
run; check "no argument exits 1" test $? -eq 1
run I; check "I without a home exits 1" test $? -eq 1
check "bad calls write no log" test ! -e "$h/installLog.txt"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
