#!/usr/bin/env bash
# Installs what the build, tests and start need (Debian packages), builds, and starts MariaDB on
# 127.0.0.1 with the bioacceso database, its user and the schema in db/bioacceso.sql.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! command -v mysqld_safe >/dev/null || [ ! -e /usr/lib/mono/4.5/System.ServiceModel.dll ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libmono-system-servicemodel4.0a-cil mariadb-server >/dev/null
fi

if ! mysqladmin -uroot ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS bioacceso;
CREATE USER IF NOT EXISTS 'bioacceso'@'127.0.0.1' IDENTIFIED BY 'bioacceso';
CREATE USER IF NOT EXISTS 'bioacceso'@'localhost' IDENTIFIED BY 'bioacceso';
GRANT ALL ON bioacceso.* TO 'bioacceso'@'127.0.0.1';
GRANT ALL ON bioacceso.* TO 'bioacceso'@'localhost';
SQL
mysql -uroot bioacceso < db/bioacceso.sql

dotnet build -nologo -v q src/BioAcceso.csproj
dotnet build -nologo -v q stubs/Terminals/Terminals.csproj
