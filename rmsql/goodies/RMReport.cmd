#!/bin/sh
# RMReport: collects the agent's log folder, its settings and the repository files into one
# archive in the folder given as /path="<folder>".
for a in "$@"; do case "$a" in /path=*) OUT=${a#/path=} ;; esac; done
OUT=$(printf '%s' "$OUT" | tr -d '"' | tr '\\' '/')
[ -n "$OUT" ] || { echo 'usage: RMReport.cmd /path="<folder>"'; exit 1; }
SETTINGS=$MONO_REGISTRY_PATH/LocalMachine/software/zentetra/rm_sql/values.xml
value() { tr -d '\n' < "$SETTINGS" | sed 's|</value>|&\n|g' | sed -n "s|.*name=\"$1\"[^>]*>\(.*\)</value>|\1|p" | tr '\\' '/'; }
STAGE=$(mktemp -d)
mkdir -p "$STAGE/Log" "$STAGE/Data"
cp "$SETTINGS" "$STAGE/settings.xml"
LOGS=$(value LogFilePath)
[ -d "$LOGS" ] && cp -r "$LOGS". "$STAGE/Log/"
DATA=$(value DataFilePath)
[ -d "$DATA" ] && (cd "$DATA" && find . -name '*Repository.xml' -exec cp --parents {} "$STAGE/Data/" \;)
mkdir -p "$OUT"
tar czf "$OUT/RMReport_$(hostname)_$(date +%m%d%y%H%M%S).tar.gz" -C "$STAGE" .
rm -rf "$STAGE"
