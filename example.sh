#!/bin/bash
# Starts the example against a fresh database (db/schema.sql + the sample data in tests/seed.sql):
#   bash example.sh [RetailOrderID]
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update -qq && apt-get install -y -qq mono-devel >/dev/null; }
bash db/start.sh ks2 tests/seed.sql
dotnet build -v q -nologo example/Example.csproj >/dev/null
mono example/bin/Debug/net48/Example.exe "${1:-R0001}"
