#!/bin/bash
# Starts the site on 127.0.0.1:$PORT (8080 by default); "./run.sh test" starts it in the background and runs the tests.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=$((PORT + 1))

missing=""
for pkg in mono-devel mono-fastcgi-server4 nginx-light libmono-sharpzip4.84-cil libmono-system-web-extensions4.0-cil unixodbc odbc-postgresql postgresql; do
    dpkg -s $pkg > /dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

pg_ctlcluster $(ls /usr/lib/postgresql | sort -n | tail -1) main start > /dev/null 2>&1 || true
until pg_isready -q; do sleep 1; done
su postgres -c "createuser $(whoami)" 2> /dev/null || true
su postgres -c "createdb -O $(whoami) calllog" 2> /dev/null || true
export PGHOST=/var/run/postgresql PGDATABASE=calllog PGUSER=$(whoami)
psql -q -f stubs/schema.sql

dotnet build src -v q

export ODBCSYSINI=$PWD/stubs SITE_ROOT=$PWD/src SITE_URL=http://127.0.0.1:$PORT
fastcgi-mono-server4 /applications=/:$PWD/src /socket=tcp:127.0.0.1:$FCGI_PORT &
mono_pid=$!
conf=$(mktemp -d)
sed "s/FCGI_PORT/$FCGI_PORT/; s/PORT;/$PORT;/" stubs/nginx.conf > $conf/nginx.conf
trap 'kill $mono_pid $nginx_pid 2> /dev/null; rm -rf $conf' EXIT
nginx -p $conf -c nginx.conf &
nginx_pid=$!

if [ "$1" = test ]; then
    until curl -sf -o /dev/null $SITE_URL/CallLog/Default.aspx; do kill -0 $mono_pid; sleep 1; done
    dotnet test tests
else
    wait $nginx_pid
fi
