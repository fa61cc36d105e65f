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

fresh() { # a new test folder $t with HOME and MONO_REGISTRY_PATH in it; the home is $h
    t=$(mktemp -d); h=$t/calretix; d=$h/calretix_home
    mkdir -p "$t/user" "$t/registry"
    export HOME=$t/user MONO_REGISTRY_PATH=$t/registry
    odbc=$t/registry/LocalMachine/software/odbc
    control=$t/registry/LocalMachine/system/currentcontrolset/control
    links=("$t/user/Desktop/Calretix.lnk" "$t/user/programs/Calretix/Calretix.lnk")
}

run() { stubs/setup.sh "$h" "$@" >>"$t/out.txt" 2>&1; }

regval() { # regval KEYFOLDER NAMETAIL: the value whose name ends in NAMETAIL
    tr -d '\n' <"$1/values.xml" 2>/dev/null | sed 's/<value /\n/g' | grep -F "$2\"" | sed 's/.*">\(.*\)<\/value>.*/\1/'
}

ends() { [[ $1 == *"$2" ]]; }

# 1. Bad calls: no argument, and I with no home
fresh
run; check "no argument exits 1" test $? -eq 1
run I; check "I without a home exits 1" test $? -eq 1
check "bad calls write no log" test ! -e "$h/installLog.txt"

# 2. C: ends the home's processes only, sets the compatibility flags
fresh
mkdir -p "$h/programs" "$t/other"
cp /bin/sleep "$h/programs/machwin"; cp /bin/sleep "$t/other/machwin"
touch -d '2 days ago' "$h/machold.exe"; touch "$h/machnew.exe"
"$h/programs/machwin" 60 & ours=$!; disown
"$t/other/machwin" 60 & other=$!; disown
sleep 0.5
run C; check "C exits 0" test $? -eq 0
sleep 0.5
check "C ends machwin under the home" bash -c "! kill -0 $ours 2>/dev/null"
check "C leaves machwin from another folder" kill -0 $other
kill $other 2>/dev/null
flags=$HOME/.mono/registry/CurrentUser/software/microsoft/windows\ nt/currentversion/appcompatflags
check "Persisted machset.exe=1" test "$(regval "$flags/compatibility assistant/persisted" 'programs\machset.exe')" = 1
check "Persisted machwin.exe=2" test "$(regval "$flags/compatibility assistant/persisted" 'programs\machwin.exe')" = 2
check "Persisted newest mach*.exe=1" test "$(regval "$flags/compatibility assistant/persisted" '/machnew.exe')" = 1
check "Persisted skips older mach*.exe" test -z "$(regval "$flags/compatibility assistant/persisted" '/machold.exe')"
check "Layers machwin.exe" test "$(regval "$flags/layers" 'programs\machwin.exe')" = ELEVATECREATEPROCESS

# 3. I: configuration, version, ODBC, WaitToKill, folders, database, links; a second I keeps calretix.conf
fresh
run I "$h"; check "I exits 0" test $? -eq 0
for f in conf/calretix.conf conf/machcollector.conf conf/license.dat webadmin/flask/MWA.conf webadmin/flask/mail.conf \
         dbs/mhdb dbs trc meta msg webadmin/flask/output; do
    check "I made $f" test -e "$d/$f"
done
for f in conf/license.dat-community webadmin/flask/MWA.conf.sample webadmin/flask/mail.conf.sample; do
    check "I removed template $f" test ! -e "$d/$f"
done
check "version.info holds machCheckEnv's line" test "$(cat "$h/programs/version.info")" = "$("$d/bin/machCheckEnv.exe" -v)"
check "DSN maps to CalretixODBC" test "$(regval "$odbc/odbc.ini/odbc data sources" CALRETIX_ODBC_DSN)" = CalretixODBC
check "driver listed" test "$(regval "$odbc/odbcinst.ini/odbc drivers" CalretixODBC)" = installed
check "DSN PORT_NO 5656" test "$(regval "$odbc/odbc.ini/calretix_odbc_dsn" PORT_NO)" = 5656
check "DSN has the 64-bit driver" ends "$(regval "$odbc/odbc.ini/calretix_odbc_dsn" Driver)" 'odbc.dll'
check "WaitToKillServiceTimeout 120000" test "$(regval "$control" WaitToKillServiceTimeout)" = 120000
check "waiting.info holds 5000" test "$(cat "$h/programs/waiting.info")" = 5000
for l in "${links[@]}"; do
    check "link $l targets machwin.exe" grep -qF 'programs\machwin.exe' "$l"
done
echo "PORT_NO = 7000" >"$d/conf/calretix.conf"
run I "$h"; check "second I exits 0" test $? -eq 0
check "second I keeps an edited calretix.conf" grep -q 7000 "$d/conf/calretix.conf"
mv "$d/bin/machadmin.exe" "$d/bin/machadmin.orig"; rm "$d/dbs/mhdb"
printf '#!/bin/sh\nseq 100000; seq 100000 >&2\nexec "$(dirname "$0")/machadmin.orig" "$@"\n' >"$d/bin/machadmin.exe"
chmod +x "$d/bin/machadmin.exe"
timeout 60 stubs/setup.sh "$h" I "$h" >>"$t/out.txt" 2>&1; check "I with a talkative machadmin exits 0" test $? -eq 0
check "I with a talkative machadmin creates dbs/mhdb" test -e "$d/dbs/mhdb"

# 4. I with a 32-bit product: Wow6432Node and the _32.dll driver
fresh
mkdir -p "$d/bin"; printf '#!/bin/sh\necho "Calretix 1.0.0 Windows-32"\n' >"$d/bin/machCheckEnv.exe"; chmod +x "$d/bin/machCheckEnv.exe"
run I "$h"; check "32-bit I exits 0" test $? -eq 0
wow=$t/registry/LocalMachine/software/wow6432node/odbc
check "32-bit DSN under Wow6432Node" test "$(regval "$wow/odbc.ini/odbc data sources" CALRETIX_ODBC_DSN)" = CalretixODBC
check "32-bit driver _32.dll" ends "$(regval "$wow/odbcinst.ini/calretixodbc" Driver)" '_32.dll'
check "32-bit DSN _32.dll" ends "$(regval "$wow/odbc.ini/calretix_odbc_dsn" Driver)" '_32.dll'
check "32-bit leaves the 64-bit view" test ! -e "$odbc/odbc.ini/calretix_odbc_dsn"

# 5. U after I: undoes the registry, removes the remaining files and links, asks for a reboot
fresh
run I "$h"
touch "$d/conf/calretix.pid"
run U & u=$!
for _ in $(seq 100); do box=$(xdotool search --name '^Calretix$' 2>/dev/null | head -n 1); [ -n "$box" ] && break; sleep 0.2; done
check "U shows a box titled Calretix" test -n "$box"
sleep 1; [ -n "$box" ] && xdotool key --window "$box" Return 2>/dev/null
wait $u; check "U exits 0" test $? -eq 0
check "U removes the driver" test -z "$(regval "$odbc/odbcinst.ini/odbc drivers" CalretixODBC)"
check "U removes the driver key" test ! -e "$odbc/odbcinst.ini/calretixodbc"
check "U removes the DSN" test -z "$(regval "$odbc/odbc.ini/odbc data sources" CALRETIX_ODBC_DSN)"
check "U removes the DSN key" test ! -e "$odbc/odbc.ini/calretix_odbc_dsn"
check "U restores WaitToKillServiceTimeout" test "$(regval "$control" WaitToKillServiceTimeout)" = 5000
for f in "$h/programs/waiting.info" "$h/programs" "$d/msg" "$d/conf/calretix.pid" "${links[@]}"; do
    check "U removes ${f#$t/}" test ! -e "$f"
done
check "U keeps calretix.conf" test -e "$d/conf/calretix.conf"

# 6. CI then CU
fresh
run CI; check "CI exits 0" test $? -eq 0
for step in "Stop Service" "Fix program compatibility issues" "register Window Service" "Create Shortcut"; do
    check "CI log has [END] $step" grep -qF "[END]   $step" "$h/installLog.txt"
done
run CU; check "CU exits 0" test $? -eq 0
check "CU removes the DSN" test ! -e "$odbc/odbc.ini/calretix_odbc_dsn"
check "CU removes the driver" test ! -e "$odbc/odbcinst.ini/calretixodbc"
for l in "${links[@]}"; do check "CU removes link $l" test ! -e "$l"; done
check "CU keeps programs" test -d "$h/programs"

# 7. SI then SU
fresh
run SI "$h"; check "SI exits 0" test $? -eq 0
check "SI maps the SDK DSN" test "$(regval "$odbc/odbc.ini/odbc data sources" CALRETIX_SDK_DSN)" = CalretixSDK
check "SI leaves WaitToKillServiceTimeout" test "$(regval "$control" WaitToKillServiceTimeout)" = 5000
check "SI makes no dbs" test ! -e "$d/dbs"
for l in "${links[@]}"; do check "SI makes no link $l" test ! -e "$l"; done
run SU
check "SU removes the SDK DSN" test -z "$(regval "$odbc/odbc.ini/odbc data sources" CALRETIX_SDK_DSN)"
check "SU removes the SDK driver key" test ! -e "$odbc/odbcinst.ini/calretixsdk"
check "SU removes the home" test ! -e "$h"

# 8. RM keeps configuration, databases and traces
fresh
run I "$h"
mkdir -p "$d/lib" "$d/webadmin/flask/Python" "$d/webadmin/flask/MWA/static" "$h/tools"
touch "$d/conf/old.pid" "$d/webadmin/flask/mwa.db" "$d/webadmin/flask/run.py" "$d/webadmin/flask/MWA/app.py" "$d/trc/t.trc"
run RM "$h"; check "RM exits 0" test $? -eq 0
for f in conf/calretix.conf conf/license.dat dbs/mhdb trc/t.trc webadmin/flask/MWA.conf webadmin/flask/mwa.db; do
    check "RM keeps $f" test -e "$d/$f"
done
for f in "$d/lib" "$d/bin" "$d/msg" "$d/webadmin/flask/Python" "$d/webadmin/flask/MWA/static" "$d/conf/old.pid" \
         "$d/webadmin/flask/run.py" "$d/webadmin/flask/MWA/app.py" "$h/programs" "$h/tools"; do
    check "RM removes ${f#$t/}" test ! -e "$f"
done

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
