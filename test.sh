#!/usr/bin/env bash
# Installs and starts what the tests need on a clean machine (PostgreSQL, MariaDB, unixODBC with
# the PostgreSQL driver, the stand-ins for the licence server and Google's Sheets servers), then
# builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
export DEBIAN_FRONTEND=noninteractive

packages=(postgresql mariadb-server unixodbc odbc-postgresql openssl curl)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq "${packages[@]}" >/dev/null
fi

# PostgreSQL: a test database and user on 127.0.0.1.
cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
pg_ctlcluster $cluster start >/dev/null 2>&1 || true
until pg_isready -h 127.0.0.1 -q; do sleep 1; done
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
DROP DATABASE IF EXISTS dalte_test;
DROP ROLE IF EXISTS dalte;
CREATE ROLE dalte LOGIN PASSWORD 'dalte';
CREATE DATABASE dalte_test OWNER dalte;
SQL

# MariaDB: the same on 127.0.0.1.
service mariadb start >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
until mysqladmin ping --silent >/dev/null 2>&1; do sleep 1; done
mysql <<'SQL'
DROP DATABASE IF EXISTS dalte_test;
CREATE DATABASE dalte_test;
CREATE USER IF NOT EXISTS 'dalte'@'127.0.0.1' IDENTIFIED BY 'dalte';
CREATE USER IF NOT EXISTS 'dalte'@'localhost' IDENTIFIED BY 'dalte';
GRANT ALL ON dalte_test.* TO 'dalte'@'127.0.0.1';
GRANT ALL ON dalte_test.* TO 'dalte'@'localhost';
SQL

export DALTE_TEST_POSTGRES="${DALTE_TEST_POSTGRES:-Host=127.0.0.1;Port=5432;Database=dalte_test;Username=dalte;Password=dalte}"
export DALTE_TEST_MYSQL="${DALTE_TEST_MYSQL:-Server=127.0.0.1;Port=3306;Database=dalte_test;User ID=dalte;Password=dalte}"
odbc_default="Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=dalte_test;Uid=dalte;Pwd=dalte;"
export DALTE_TEST_ODBC="${DALTE_TEST_ODBC:-$odbc_default}"

dotnet build DalteTec.sln -v q -nologo

# The stand-ins for the licence server (https://127.0.0.1:5443) and for Google's Sheets servers
# (HTTPS on 127.0.0.1:5444, reached through its proxy on 127.0.0.1:5480), with a self-signed
# certificate for their names that the tests trust. Their ports must be free; the trap ends them.
run="$root/.test-run"
mkdir -p "$run"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:docs.google.com,DNS:sheets.googleapis.com" \
  -keyout "$run/server.key" -out "$run/server.crt" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$run/server.crt" > "$run/ca-bundle.crt"
for port in 5443 5444 5480; do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    echo "test.sh: port $port on 127.0.0.1 is taken; end what holds it and run again" >&2
    exit 1
  fi
done
export Kestrel__Certificates__Default__Path="$run/server.crt" Kestrel__Certificates__Default__KeyPath="$run/server.key"
dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll --urls https://127.0.0.1:5443 > "$run/license-server.log" 2>&1 &
servers=($!)
trap 'kill "${servers[@]}" 2>/dev/null; wait "${servers[@]}"' EXIT
export DALTE_TEST_SHEETS_ID="1DalteTestContacts"
dotnet stubs/GoogleSheetsServer/bin/Debug/net10.0/GoogleSheetsServer.dll --urls https://127.0.0.1:5444 \
  --proxy 127.0.0.1:5480 --id "$DALTE_TEST_SHEETS_ID" --sheets "$root/tests/DalteTec.Tests/GoogleSheets/Contacts" \
  > "$run/google-server.log" 2>&1 &
servers+=($!)
export SSL_CERT_FILE="$run/ca-bundle.crt"
export DRAVITRA_BASEURL="https://127.0.0.1:5443"
export DALTE_TEST_LICENSE_LOG="$run/license-server.log"
export XDG_DATA_HOME="$run/app-data"
mkdir -p "$XDG_DATA_HOME"
until curl -s -o /dev/null --cacert "$run/server.crt" "$DRAVITRA_BASEURL/api/license" &&
      curl -s -o /dev/null --cacert "$run/server.crt" --proxy http://127.0.0.1:5480 https://docs.google.com/; do
  for pid in "${servers[@]}"; do
    kill -0 "$pid" 2>/dev/null || { echo "test.sh: a stand-in ended:" >&2; cat "$run"/*.log >&2; exit 1; }
  done
  sleep 1
done
# Google's hosts go through the stand-in's proxy; this machine's own addresses do not.
export HTTPS_PROXY="http://127.0.0.1:5480" NO_PROXY="127.0.0.1,localhost"

dotnet test tests/DalteTec.Tests --no-build -nologo
