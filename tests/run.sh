#!/usr/bin/env bash
# Starts Virtuoso in a new temporary folder, loads data.ttl into it so that it answers at
# http://127.0.0.1:8890/sparql, runs the command given as arguments (the tests when none is
# given) and stops the server again, whatever the command's outcome.
set -u
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
cp "$here/virtuoso.ini" "$here/data.ttl" "$dir"
(cd "$dir" && exec virtuoso-t +foreground +configfile virtuoso.ini > server.log 2>&1) &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null; rm -rf "$dir"' EXIT
for i in $(seq 60); do
  (exec 3<>/dev/tcp/127.0.0.1/1111 && exec 4<>/dev/tcp/127.0.0.1/8890) 2>/dev/null && break
  sleep 1
done
isql-vt 1111 dba dba exec="DB.DBA.TTLP(file_to_string_output('data.ttl'), '', 'http://example.org/test'); checkpoint;" > /dev/null || { cat "$dir/server.log"; exit 1; }
if [ $# -eq 0 ]; then
  set -- dotnet test "$here"
fi
"$@"
