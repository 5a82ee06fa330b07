#!/bin/bash
# Builds everything and runs the tests: installs Mono when missing, starts the private PostgreSQL
# cluster and builds the template database (db/schema.sql + tests/seed.sql) that the tests copy,
# named after the test database of tests/App.config.
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update -qq && apt-get install -y -qq mono-devel >/dev/null; }
DB=$(sed -n 's/.*Database=\([A-Za-z0-9_]*\).*/\1/p' tests/App.config)
bash db/start.sh "${DB}_template" tests/seed.sql
dotnet test tests/Tests.csproj "$@"
