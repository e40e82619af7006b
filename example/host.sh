#!/bin/bash
# Serves example/site with ASP.NET under Mono (fastcgi-mono-server4 behind nginx) on
# 127.0.0.1:PORT (FastCGI on PORT+1) until it is stopped; then it stops both servers.
# Build src first.
set -e
port=${1:?usage: example/host.sh PORT}
site=$(cd "$(dirname "$0")/site" && pwd)
run=$(mktemp -d)
mkdir -p "$site/bin"
cp "$site"/../../src/bin/Debug/net48/*.dll "$site/bin/"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  server {
    listen 127.0.0.1:$port;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit' INT TERM
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -c "$run/nginx.conf" &
wait
