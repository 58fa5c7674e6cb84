#!/usr/bin/env bash
# Installs what runs and tests need (Mono with Windows Forms, Xvfb, MariaDB), starts MariaDB and
# loads the stand-in ERP database from stubs/erp-db.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
for p in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth mariadb-server fonts-dejavu-core; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ "${#need[@]}" -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for _ in $(seq 1 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done

mariadb < "$here/erp-db/schema.sql"
mariadb < "$here/erp-db/seed.sql"
echo "ERP stand-in database ready: Server=127.0.0.1;Port=3306;Database=erp;User ID=erp;Password=erp"
