#!/usr/bin/env bash
# Starts the SQL Server stand-in with the schema and the example's utilities, builds and runs the
# example with the given arguments (recipient, subject, body), then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -v q -nologo >/dev/null
db="$(mktemp -d)/example.sqlite"
python3 stubs/sqlserver.py --port 14331 --db "$db" --script src/LANSARALink.sql --script example/utilities.sql > "$db.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 100); do grep -q ready "$db.log" && break; sleep 0.2; done
status=0
mono example/bin/Debug/net48/Example.exe "$@" || status=$?
echo "Queued mail in $db:"
python3 -c "import sqlite3,sys; [print(*r, sep='  ') for r in sqlite3.connect(sys.argv[1]).execute('select Recipient, Subject, Status from EmailMessage')]" "$db"
exit $status
