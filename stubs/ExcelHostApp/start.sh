#!/usr/bin/env bash
# Starts the add-in in the Excel stand-in, with the licence server stand-in and the setting
# pointing at it; under Xvfb where there is no display. Usage: start.sh [workbook.xlsx]
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
book=${1:+$(realpath -m "$1")}
dotnet build "$root/stubs/ExcelHostApp/ExcelHostApp.csproj" -c Release -nologo -v q
python3 "$root/stubs/licence-server/server.py" 8765 & server=$!
trap 'kill $server' EXIT
export ZENDABEX_LICENSE_SERVER=http://127.0.0.1:8765/
run=(); [ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
"${run[@]}" mono "$root/stubs/ExcelHostApp/bin/Release/net48/ExcelHostApp.exe" ${book:+"$book"}
