#!/bin/bash
# Builds the service and serves it at http://127.0.0.1:8080/assetwebservice.asmx (Ctrl-C stops it):
# the SQL Server stand-in on 127.0.0.1:14333, mono-fastcgi-server4 on 127.0.0.1:9000 and nginx in front.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
rm -rf "$RUN" && mkdir -p "$RUN/nginx" "$RUN/sql"
trap 'kill $(jobs -p) 2>/dev/null; nginx -p "$RUN/nginx" -c "$RUN/nginx.conf" -s stop 2>/dev/null; wait' EXIT
trap 'exit 130' INT TERM

dotnet build src/AssetWebService.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
gcc -shared -fPIC -O2 -o src/bin/libmsistandin.so stubs/msi/msi.c $(pkg-config --cflags --libs libmsi-1.0)
cp stubs/msi/Microsoft.Deployment.WindowsInstaller.dll.config src/bin/
mkdir -p src/Installers
wixl -D Version=1.0.0 -o src/Installers/MimerexAssetAgent.msi stubs/installer/MimerexAssetAgent.wxs

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14333 "$RUN/sql" \
  MimerexTenants=db/tenants.sql MimerexTenants=stubs/sample/tenants.sql \
  ContosoAssets=db/tenant.sql ContosoAssets=stubs/sample/contoso.sql \
  FabrikamAssets=db/tenant.sql FabrikamAssets=stubs/sample/fabrikam.sql > "$RUN/sql.log" 2>&1 &
SQL=$!
until grep -q listening "$RUN/sql.log"; do kill -0 $SQL 2>/dev/null || { cat "$RUN/sql.log"; exit 1; }; sleep 0.2; done

MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx;
  fastcgi_temp_path $RUN/nginx;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -p "$RUN/nginx" -c "$RUN/nginx.conf" &
echo "serving http://127.0.0.1:8080/assetwebservice.asmx"
wait
