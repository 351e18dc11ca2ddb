#!/usr/bin/env bash
# Builds everything and runs the tests: starts PostgreSQL if needed, loads the schema into a new
# test database (imaging_test), and runs dotnet test under xvfb-run with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."

pg_isready -q -h localhost || pg_ctlcluster $(pg_lsclusters -h | head -n 1 | cut -d " " -f 1,2) start
for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE imaging LOGIN PASSWORD ''imaging''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'imaging')\gexec
DROP DATABASE IF EXISTS imaging_test;
CREATE DATABASE imaging_test OWNER imaging;
SQL
PGPASSWORD=imaging psql -q -h localhost -U imaging -d imaging_test -v ON_ERROR_STOP=1 -f src/SQL/schema.sql

export PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
dotnet build example/Example.csproj
xvfb-run -a dotnet test tests/Imaging.Utility.Tests.csproj
