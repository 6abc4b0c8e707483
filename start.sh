#!/usr/bin/env bash
# 启动：构建（需要时）、建库（缺少时）、fastcgi-mono-server4 + nginx，前台运行直到停止
# 变量：PORT（默认8080）、DB_FILE（默认 db/galvoza.db）、FCGI_PORT（默认9001）
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${PORT:-8080}"; FCGI_PORT="${FCGI_PORT:-9001}"
export DB_FILE="${DB_FILE:-$ROOT/db/galvoza.db}"
[ -f "$ROOT/src/bin/GalvoZa.WebApi.dll" ] || dotnet build "$ROOT/src/GalvoZa.WebApi.csproj" -nologo -v q
if [ ! -f "$DB_FILE" ]; then cat "$ROOT/db/schema.sql" "$ROOT/db/sample.sql" | sqlite3 "$DB_FILE"; fi
RUN="$(mktemp -d)"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $RUN/body; fastcgi_temp_path $RUN/fcgi; proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi; scgi_temp_path $RUN/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $ROOT/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
FCGI=$!
nginx -c "$RUN/nginx.conf" &
NGINX=$!
trap 'kill $FCGI $NGINX 2>/dev/null; wait; rm -rf "$RUN"' EXIT INT TERM
echo "listening on http://127.0.0.1:$PORT (database $DB_FILE)"
wait -n $FCGI $NGINX
