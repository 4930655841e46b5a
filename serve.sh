#!/usr/bin/env bash
# Builds the bridge, then serves a web root on http://127.0.0.1:PORT/ until stopped:
# fastcgi-mono-server4 runs the ASP.NET application and nginx passes every request to it.
# Usage: bash serve.sh [WEB_ROOT (web/)] [PORT (8080)] [FASTCGI_PORT (PORT + 1)]; NO_BUILD=1 skips the build.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "${1:-$here/web}" && pwd)"
port="${2:-8080}"
fcgi_port="${3:-$((port + 1))}"
[ -n "${NO_BUILD:-}" ] || dotnet build "$here/src/Zalratec.AspNet.Bridge.csproj" -nologo -v q
tmp="$(mktemp -d)"
trap 'kill $(jobs -p) 2>/dev/null || true; wait || true; rm -rf "$tmp"' EXIT
trap 'exit 0' INT TERM
cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $tmp/body;
  fastcgi_temp_path $tmp/fastcgi;
  proxy_temp_path $tmp/proxy;
  uwsgi_temp_path $tmp/uwsgi;
  scgi_temp_path $tmp/scgi;
  server {
    listen 127.0.0.1:$port;
    root $root;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fcgi_port;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:"$fcgi_port" &
nginx -p "$tmp" -e "$tmp/error.log" -c "$tmp/nginx.conf" &
echo "Serving $root on http://127.0.0.1:$port/"
wait -n
