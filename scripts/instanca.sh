#!/usr/bin/env bash
# Makes the default installation of a working folder: the folder "c:\bus\c11" in it, with
# podesavanje/settings.ini, dbxconnections.ini and CashIT.exe, and its local and remote
# databases NAME_lokal.fdb and NAME_udaljena.fdb (src/schema.sql, the same PIB in both) in
# Firebird's data folder. Usage: instanca.sh WORKING_FOLDER NAME. A folder that exists is kept.
set -eu
dir="$1/c:\\bus\\c11"
podaci=/var/lib/firebird/3.0/data
[ -d "$dir" ] && exit 0
mkdir -p "$dir/podesavanje"
printf '[Generalno]\nGUID=%s\n' "$(tr a-z A-Z < /proc/sys/kernel/random/uuid)" > "$dir/podesavanje/settings.ini"
printf '[baza2006]\nDatabase=localhost/3050:%s\n\n[bat_2006]\nDatabase=localhost/3050:%s\n' \
  "$podaci/$2_lokal.fdb" "$podaci/$2_udaljena.fdb" > "$dir/dbxconnections.ini"
touch "$dir/CashIT.exe"
for baza in "$podaci/$2_lokal.fdb" "$podaci/$2_udaljena.fdb"; do
  rm -f "$baza"
  echo "create database 'localhost:$baza' user 'SYSDBA' password 'masterkey' default character set WIN1250;" | isql-fb -q
  isql-fb -q -user SYSDBA -password masterkey -i "$(dirname "$0")/../src/schema.sql" "localhost:$baza"
  isql-fb -q -user SYSDBA -password masterkey "localhost:$baza" <<'SQL'
INSERT INTO tblhost (PIB) VALUES ('100000001');
INSERT INTO tblmagacin (SIFRA_MAGACINA, MAGACIN) VALUES (1, 'Maloprodaja');
INSERT INTO hp_fiskal (DEF_MP_MG) VALUES (1);
COMMIT;
SQL
done
