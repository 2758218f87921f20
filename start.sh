#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in and the web server stand-in with the example site, and
# prints the site's address. The site's web.config points at the SQL stand-in on 127.0.0.1,1433. The database lives in stubs/DotNetNuke/Site/App_Data/site.db; delete it
# to start over. Stop with Ctrl+C.
set -euo pipefail
cd "$(dirname "$0")"
WEB_PORT=${WEB_PORT:-8080}
dotnet build DNNModules.slnx
site=stubs/DotNetNuke/Site
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 1433 --database "$site/App_Data/site.db" &
sql=$!
trap 'kill $sql 2>/dev/null' EXIT
sleep 2
echo "Open http://localhost:$WEB_PORT/Default.aspx?tabid=1 (add &user=host, &user=admin or &user=user to sign in, &user= to sign out)"
mono "$site/bin/WebHost.exe" "$site" "$WEB_PORT"
