#!/bin/bash
# Builds the library, serves the site as ./start.sh does on a fresh database and checks each job over HTTP.
cd "$(dirname "$0")" || exit 1
tmp=$(mktemp -d)
DB=$tmp/test.db ./start.sh > "$tmp/log" 2>&1 & site=$!
trap 'kill $site; wait $site; rm -rf "$tmp"' EXIT
url=http://127.0.0.1:8080
pass=0 fail=0
check() { if "${@:2}"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
sql() { python3 -c 'import sqlite3, sys; print(*sum(sqlite3.connect(sys.argv[1], isolation_level=None).execute(sys.argv[2]).fetchall(), ()), end="")' "$tmp/test.db" "$1"; }
get() { curl -s -D - -o "$tmp/body" "$url/$1" | tr -d '\r' > "$tmp/head"; }
has() { grep -qF -- "$1" "$tmp/${2:-body}"; }
for i in $(seq 120); do curl -sf -o /dev/null "$url/default.aspx" && break; sleep 1; done

sql "update appconfig set keyvalue='Set in SQLite' where keyname='sitename'"
sql "update downloads set ndownloads=5 where id=1"
sql "update downloads set ndownloads=7 where id=2"
get default.aspx
page() { has '<h1>Set in SQLite</h1>' && has '<a href="download.aspx?id=1">Read me</a> (5 downloads)' &&
	has '<a href="download.aspx?file=files/notes.html">Release notes</a> (7 downloads)'; }
check "default.aspx shows the appconfig value and both links with their counts" page
sql "delete from appconfig where keyname='sitename'"
get default.aspx
check "default.aspx without the appconfig row" eval "has 'HTTP/1.1 200' head && has '<h1></h1>'"

sent() { # query, id, file, type: the file comes as an attachment and its row counts one more download
	local n=$(sql "select ndownloads from downloads where id=$2")
	get "download.aspx?$1"
	has 'HTTP/1.1 200' head && cmp -s "$tmp/body" "web/$3" && has "Content-Type: $4" head &&
		has "Content-Length: $(stat -c %s "web/$3")" head && has "filename=\"$(basename "$3")\"" head &&
		[ "$(sql "select ndownloads from downloads where id=$2")" = $((n + 1)) ]
}
check "download by file" sent file=files/notes.html 2 files/notes.html text/html
check "download by id" sent id=1 1 files/readme.txt text/plain

get download.aspx
check "no parameter" has 'No file is selected for download'
get download.aspx?id=99
check "unknown id" eval "has 'HTTP/1.1 404' head && has 'file not found'"
sql "insert into downloads (id, filename, mimetype) values (3, 'files/missing.txt', 'text/plain')"
get download.aspx?id=3
check "missing file" has 'HTTP/1.1 404' head

sql "update downloads set ndownloads=38 where id=1"
get download.aspx?id=1
check "licence check at 38 downloads" eval "has 'Unregistred Download Control' && ! cmp -s $tmp/body web/files/readme.txt"
sql "update downloads set ndownloads=42 where id=1"
check "no licence check at 42 downloads" sent id=1 1 files/readme.txt text/plain

echo "$pass passed, $fail failed"
[ $fail = 0 ] || { cat "$tmp/log"; false; }
