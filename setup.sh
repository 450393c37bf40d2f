#!/usr/bin/env bash
# Installs and starts the local Firebird server and creates the worker's database from src/schema.sql.
# Safe to run again: each step is skipped when already done. Run as root from anywhere.
set -euo pipefail
cd "$(dirname "$0")"
conn=$(grep -o '"ConnectionStringFirebird"[^,]*' src/appSettings.json)
password=$(sed -n 's/.*Password=\([^;"]*\).*/\1/p' <<< "$conn")
database=$(sed -n 's/.*Database=\([^;"]*\).*/\1/p' <<< "$conn")

if ! command -v isql-fb > /dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server
fi

up() { (echo > /dev/tcp/localhost/3050) 2> /dev/null; }
if ! up; then
  mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
  su -s /bin/sh firebird -c '/usr/sbin/fbguard -daemon -forever'
  for _ in $(seq 30); do up && break; sleep 1; done
  up || { echo "Firebird did not start" >&2; exit 1; }
fi

if [[ ! -f $database ]]; then
  # The package leaves a random SYSDBA password; once changed below, only the configured one works.
  initial=$(. /etc/firebird/3.0/SYSDBA.password; echo "$ISC_PASSWORD")
  script=$(mktemp)
  for candidate in "$password" "$initial"; do
    { echo "CREATE DATABASE 'localhost:$database' USER 'SYSDBA' PASSWORD '$candidate';"
      echo "ALTER USER SYSDBA PASSWORD '$password';"
      echo "COMMIT;"
      cat src/schema.sql; } > "$script"
    isql-fb -q -b -i "$script" 2> /dev/null && break
  done
  rm -f "$script"
  [[ -f $database ]] || { echo "could not create $database" >&2; exit 1; }
fi
