#!/usr/bin/env bash
# Starts the program with what it needs: MariaDB with the schema, the stand-in terminals from
# stubs/, the access control configuration served from stubs/, then the daemon in the foreground (stop it with Ctrl-C or "mono ... BAIntranetDaemon.exe stop").
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh

# the terminals of src/baintranet.settings
mysql -uroot bioacceso -e "INSERT IGNORE INTO dispositivos (id, nombre) VALUES (1, 'Entrada'), (2, 'Recepcion'), (3, 'Comedor')"
terminals=stubs/Terminals/bin/Debug/net48/Terminals.exe
mono $terminals anviz 127.0.0.2 stubs/anviz-sample.xml &
mono $terminals facepass 127.0.0.3 stubs/facepass-sample.xml &
mono $terminals zk 127.0.0.4 stubs/zk-sample.xml &
# the web back end's access control configuration, served as a static file
python3 -m http.server 8099 --bind 127.0.0.1 --directory stubs >/dev/null 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 1

export MONO_IOMAP=all
mono src/bin/Debug/net48/BAIntranetDaemon.exe
