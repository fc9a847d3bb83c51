#!/usr/bin/env bash
# Builds BackEnd.dll and serves a site with it: nginx on 127.0.0.1:HTTP_PORT in front of
# fastcgi-mono-server4 on 127.0.0.1:FCGI_PORT, in the foreground until stopped.
# Usage: ./start.sh [SITE_DIR] [/VPATH:DIR ...]   (SITE_DIR, default example/, is served at /)
set -eu
HTTP_PORT=${HTTP_PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
site=$(realpath "${1:-$(dirname "$0")/example}")
shift || true
dirs=("$site")
apps="/:$site"
for app in "$@"; do
	dirs+=("$(realpath "${app#*:}")")
	apps="$apps,${app%%:*}:${dirs[-1]}"
done
cd "$(dirname "$0")"
run=$(mktemp -d)
trap 'rm -rf "$run"' EXIT

dotnet build BackEnd.csproj -nologo -v q --artifacts-path "$run/build" >&2
for dir in "${dirs[@]}"; do
	mkdir -p "$dir/bin"
	cp "$run/build/bin/BackEnd/debug/BackEnd.dll" "$dir/bin/"
done

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
events {}
http {
	access_log off;
	server {
		listen 127.0.0.1:$HTTP_PORT;
		root $site;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:$FCGI_PORT;
		}
	}
}
CONF

# Mono writes into its registry folder, so it reads a copy of the stand-in.
cp -r stubs/registry "$run/"
MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry" fastcgi-mono-server4 \
	"/applications=$apps" "/socket=tcp:127.0.0.1:$FCGI_PORT" &
fcgi=$!
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf" &
web=$!
trap 'kill $fcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving $apps on http://127.0.0.1:$HTTP_PORT/" >&2
wait -n
