#!/bin/sh
# Builds, starts the stand-ins in stubs/, then serves web/ on http://127.0.0.1:8080 (nginx -> mono-fastcgi-server4 on 127.0.0.1:9000).
# The database data/app.db is created from db/schema.sql with db/example.sql when absent.
# ./start.sh stop   stops it;   ./start.sh new   starts on a new database;
# ./start.sh test   starts on a new database, runs the tests (and the send dialog's in Chromium), stops.
set -e
cd "$(dirname "$0")"
root=$(pwd)
stop() {
    [ -f run/nginx.pid ] && nginx -p "$root/run/" -c "$root/nginx.conf" -s stop 2>/dev/null || true
    for p in run/*.pid; do [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null; done
    rm -f run/*.pid
    sleep 1
}
stop
[ "$1" = stop ] && exit 0
[ "$1" = new ] || [ "$1" = test ] && rm -f data/app.db data/app.db-wal data/app.db-shm
mkdir -p run/tmp data
dotnet build altaTec.sln -v q -nologo
# the send dialog's AES scripts, from npm's crypto-js
[ -d node_modules/crypto-js ] || npm install --no-audit --no-fund
for f in core cipher-core aes; do cp node_modules/crypto-js/$f.js web/Scripts/$f-min.js; done
python3 stubs/iplocation.py 8089 > run/iplocation.out 2>&1 &
echo $! > run/iplocation.pid
python3 stubs/wechat.py 8090 > run/wechat.out 2>&1 &
echo $! > run/wechat.pid
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$root/web" /socket=tcp:127.0.0.1:9000 \
    /logfile="$root/run/fastcgi.log" /loglevels=Standard > run/fastcgi.out 2>&1 &
echo $! > run/fastcgi.pid
nginx -p "$root/run/" -c "$root/nginx.conf"
# the first request opens the database (created from the schema when absent)
for i in $(seq 60); do
    if curl -sf -o /dev/null -d "username=&password=" -A start http://127.0.0.1:8080/login.ashx; then
        echo "serving http://127.0.0.1:8080/"
        [ "$1" = test ] || exit 0
        status=0; dotnet test tests/altaTec.Tests -nologo || status=$?
        node tests/e2e/senddialog.js || status=1
        stop; exit $status
    fi
    sleep 1
done
echo "start failed: see run/" >&2; exit 1
