#!/bin/bash
# Builds the library and serves web/ on loopback: the SQL Server stand-in on the database $DB (made from schema.sql
# when there is none), fastcgi-mono-server4 and nginx in front of it. Ends what it started when it exits.
cd "$(dirname "$0")" || exit 1
dotnet build -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false DownloadControlLibrary.csproj >&2 || exit 1
run=$(mktemp -d)
python3 stubs/sqlserver.py "${DB:-site.db}" & sql=$!
fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:9000 >&2 & mono=$!
nginx -p "$run" -c "$PWD/nginx.conf" -g "pid $run/nginx.pid;" & web=$!
trap 'kill $sql $mono $web; wait; rm -rf "$run"' EXIT
trap exit INT TERM
echo "http://127.0.0.1:8080/default.aspx"
wait
