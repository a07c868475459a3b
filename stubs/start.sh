#!/usr/bin/env bash
# Starts COApp with all its stand-ins: builds both, adds a test certificate (make-token.sh), points
# the built COApp.exe.config at the stand-in signHub (18790) and invoice service (primary 18791,
# backup 18792, folder $STUBS_DIR with inbox/ and outbox/), then runs the stand-ins in the
# foreground, where the hub's commands are typed.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo >/dev/null
dotnet build stubs -v q -nologo >/dev/null
folder=${STUBS_DIR:-/tmp/coapp-stubs}
echo "Test certificate serial: $(bash stubs/make-token.sh)"

point() { # setting name, value
    sed -i "/name=\"$1\"/{n;s#<value>.*</value>#<value>$2</value>#}" src/bin/Debug/net48/COApp.exe.config
}
point E_invoiceCA2_service78_WSHoadonCA2 http://127.0.0.1:18791/WSHoadonCA2.asmx
point E_invoiceCA2_service78_bak_WSHoadonCA2 http://127.0.0.1:18792/WSHoadonCA2.asmx
point SignalRUrl http://127.0.0.1:18790/

run=(mono src/bin/Debug/net48/COApp.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
(sleep 2; "${run[@]}") &
mono stubs/bin/Debug/net48/Stubs.exe "$folder" 18791 18792 18790
