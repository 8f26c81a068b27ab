#!/usr/bin/env bash
# Starts Program: fastcgi-mono-server4 hosting the site, behind nginx bound to 127.0.0.1.
# Usage: ./start.sh [PORT]   (PORT defaults to 8080; the FastCGI port to PORT+1000)
set -eu
port=${1:-8080}
fcgi_port=$((port + 1000))
site=$(cd "$(dirname "$0")/src/Dramevan/Web" && pwd)
run=$(mktemp -d /tmp/dramevan-XXXXXX)
chmod 755 "$run"
mkdir -m 777 "$run/body"
export MONO_IOMAP=all

[ -f "$site/bin/Dramevan.Web.dll" ] || dotnet build "$site" >&2

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    client_max_body_size 1g;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi_port;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

cd "$site"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi_port > "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
echo "Program: http://127.0.0.1:$port/ (log: $run/server.log)"
nginx -c "$run/nginx.conf"
