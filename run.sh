#!/bin/bash
# bash run.sh test   builds, starts MariaDB and the web host, runs the tests, stops the web host
# bash run.sh start  builds, starts MariaDB and the web host and leaves the page served
set -e
cd "$(dirname "$0")"
ROOT=$PWD
APP=$ROOT/src/workspace/app
RUN=$ROOT/.run
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}

case "$1" in
    test|start) ;;
    *) echo "usage: bash run.sh test|start"; exit 2 ;;
esac

dotnet build src/workspace/PosBackOffice.csproj

service mariadb start
mysql -uroot -e "CREATE DATABASE IF NOT EXISTS pos CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'pos'@'localhost' IDENTIFIED BY 'pos';
    GRANT ALL ON pos.* TO 'pos'@'localhost';"
mysql -uroot pos < src/workspace/schema.sql

# the web host: fastcgi-mono-server4 behind nginx, both on 127.0.0.1
mkdir -p "$RUN"
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
sleep 1
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/client_body;
    fastcgi_temp_path $RUN/fastcgi_temp;
    server {
        listen 127.0.0.1:$PORT;
        root $APP;
        location / {
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$APP" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"

URL="http://127.0.0.1:$PORT/Inventory/UploadStockFile.aspx"
for i in $(seq 1 60); do
    curl -sf -o /dev/null "$URL?ShopID=1&StaffID=1&StaffRoleID=1&LangID=1&StockType=1" && break
    sleep 1
done

if [ "$1" = start ]; then
    echo "Served: $URL?ShopID=1&StaffID=1&StaffRoleID=1&LangID=1&StockType=1"
    exit 0
fi

set +e
POS_URL=$URL dotnet test tests/UploadStockFile.Tests.csproj
result=$?
kill "$(cat "$RUN/nginx.pid")" "$(cat "$RUN/fastcgi.pid")"
exit $result
