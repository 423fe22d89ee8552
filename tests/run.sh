#!/bin/bash
# Build and test: makes sure MariaDB is installed and running, loads tests/setup.sql, runs dotnet test.
set -e
cd "$(dirname "$0")/.."
if ! command -v mariadbd >/dev/null 2>&1 && ! [ -x /usr/sbin/mariadbd ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q mariadb-server
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start
fi
mariadb < tests/setup.sql
dotnet build example
dotnet test tests
