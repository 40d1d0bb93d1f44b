#!/usr/bin/env bash
# Host example: a stand-in for RD Web Access (Microsoft's, not available here) laid out as IIS has it,
# served by nginx (https, self-signed) in front of Mono's ASP.NET (fastcgi-mono-server4) on 127.0.0.1,
# with the connector's modules and the 2FA service stand-in. Runs until stopped (Ctrl-C or TERM).
# Settings (environment): RDWEB_PORT (8443), NORRORA_SERVICE_PORT (8081), RDWEB_FASTCGI_PORT (9000),
# RDWEB_RUN_DIR (/tmp/norrora-rdweb), NORRORA_FAIL_MODE (bypass), NORRORA_SEND_UPN (0),
# NORRORA_MAX_WAIT (600 s), NORRORA_SYSTEM_TOKEN and NORRORA_SECRET_KEY (made at start),
# NORRORA_BYPASSED_USER (CORP\carol), NORRORA_PROXY_MODE (0) and NORRORA_PROXY_HOST, _PORT, _USER,
# _PASSWORD (the proxy key, written when a host is given), RDWEB_SKIP_BUILD (set: don't build first).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
port=${RDWEB_PORT:-8443}
service_port=${NORRORA_SERVICE_PORT:-8081}
fastcgi_port=${RDWEB_FASTCGI_PORT:-9000}
run=${RDWEB_RUN_DIR:-/tmp/norrora-rdweb}
token=${NORRORA_SYSTEM_TOKEN:-$(openssl rand -hex 16)}
secret=${NORRORA_SECRET_KEY:-$(openssl rand -hex 24)}
bin=$root/001_NorroraRDWeb/bin/Debug/net48
tools="mono $root/002_InstallTools/bin/Debug/net48/InstallTools.exe"

[ -n "${RDWEB_SKIP_BUILD:-}" ] || dotnet build "$root/NorroraRDWeb.sln" -nologo -v q >&2

pids=()
stop() {
    trap - INT TERM EXIT
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
}
trap stop INT TERM EXIT

# The site folders: root application "/" with the connector's folder at /RDWeb/norrora/, and the
# applications /RDWeb/Pages, /RDWeb/webclient and /RDWeb/FeedLogin, each with the library in bin/.
rm -rf "$run"
mkdir -p "$run/logs" "$run/tmp" "$run/sessions"
cp -r "$here/site" "$run/site"
mkdir -p "$run/site/RDWeb"
cp -r "$root/001_NorroraRDWeb/norrora" "$run/site/RDWeb/norrora"
validation_key=$(openssl rand -hex 64)
decryption_key=$(openssl rand -hex 32)
for app in site Pages webclient FeedLogin; do
    [ -d "$run/$app" ] || cp -r "$here/$app" "$run/$app"
    mkdir -p "$run/$app/bin"
    cp "$bin"/*.dll "$run/$app/bin/"
    sed -i "s/@VALIDATION_KEY@/$validation_key/; s/@DECRYPTION_KEY@/$decryption_key/" "$run/$app/web.config"
done

# The connector's settings in Mono's registry; the secret keys through InstallTools.
export MONO_REGISTRY_PATH=$run/registry
settings=$MONO_REGISTRY_PATH/LocalMachine/software/norrora/rdweb
mkdir -p "$settings"
cat > "$settings/values.xml" <<VALUES
<values>
<value name="SystemToken" type="string">$token</value>
<value name="SecretKey" type="string">$secret</value>
<value name="NorroraApiServer" type="string">http://127.0.0.1:$service_port</value>
<value name="FailMode" type="string">${NORRORA_FAIL_MODE:-bypass}</value>
<value name="DebugRequests" type="string">1</value>
<value name="sendUPN" type="int">${NORRORA_SEND_UPN:-0}</value>
<value name="maxNorroraAuthWaitTime" type="string">${NORRORA_MAX_WAIT:-600}</value>
<value name="SessionDataDir" type="string">$run/sessions</value>
<value name="NorroraAuthAppPath" type="string">$root/stubs/NorroraAuthenticator/bin/Debug/net48/NorroraAuthenticator.exe</value>
<value name="ProxyMode" type="string">${NORRORA_PROXY_MODE:-0}</value>
<value name="logConfigurationFile" type="string">$root/001_NorroraRDWeb/log4net.config</value>
</values>
VALUES
if [ -n "${NORRORA_PROXY_HOST:-}" ]; then
    mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/norrora/norroraproxysettings"
    cat > "$MONO_REGISTRY_PATH/LocalMachine/software/norrora/norroraproxysettings/values.xml" <<VALUES
<values>
<value name="ProxyHost" type="string">$NORRORA_PROXY_HOST</value>
<value name="ProxyPort" type="string">${NORRORA_PROXY_PORT:-0}</value>
<value name="ProxyUsername" type="string">${NORRORA_PROXY_USER:-}</value>
<value name="ProxyPassword" type="string">${NORRORA_PROXY_PASSWORD:-}</value>
</values>
VALUES
fi
$tools secretSessionKey -o generate -r 'SOFTWARE\Norrora\RDWeb' -n secretSessionKey >/dev/null
$tools secretSessionKey -o generate -r 'SOFTWARE\Norrora\RDWeb' -n secretStorageKey >/dev/null

export AD_USERS_FILE=$here/users.xml WMI_DATA_FILE=$here/wmi.xml NORRORA_LOG_DIR=$run/logs

mono "$root/stubs/NorroraService/bin/Debug/net48/NorroraService.exe" -p "$service_port" -t "$token" -s "$secret" \
    -u "https://127.0.0.1:$port/norrora-service" -b "${NORRORA_BYPASSED_USER:-CORP\\carol}" > "$run/logs/service.log" 2>&1 &
pids+=($!)
echo $! > "$run/service.pid"

fastcgi-mono-server4 /socket=tcp:127.0.0.1:$fastcgi_port /logfile="$run/logs/fastcgi.log" \
    /applications=/:$run/site,/RDWeb/Pages:$run/Pages,/RDWeb/webclient:$run/webclient,/RDWeb/FeedLogin:$run/FeedLogin \
    > "$run/logs/fastcgi.out" 2>&1 &
pids+=($!)

openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 30 -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
cat > "$run/nginx.conf" <<NGINX
user root;
worker_processes 1;
daemon off;
pid $run/nginx.pid;
error_log $run/logs/nginx-error.log;
events {}
http {
    access_log $run/logs/nginx-access.log;
    client_body_temp_path $run/tmp/body;
    proxy_temp_path $run/tmp/proxy;
    fastcgi_temp_path $run/tmp/fastcgi;
    include /etc/nginx/mime.types;
    server {
        listen 127.0.0.1:$port ssl;
        ssl_certificate $run/cert.pem;
        ssl_certificate_key $run/key.pem;
        location /norrora-service/ {
            proxy_pass http://127.0.0.1:$service_port/;
        }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 900s;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
NGINX
nginx -c "$run/nginx.conf" &
pids+=($!)

for _ in $(seq 1 120); do
    if curl -ksf -o /dev/null "https://127.0.0.1:$port/RDWeb/Pages/en-US/login.aspx"; then
        echo "RD Web Access stand-in: https://127.0.0.1:$port/RDWeb/Pages/en-US/Default.aspx (users in $here/Pages/web.config, log in $run/logs)"
        wait
        exit 0
    fi
    sleep 1
done
echo "the host example did not start; see $run/logs" >&2
exit 1
