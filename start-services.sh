#!/usr/bin/env bash
# Installs where missing, and starts, what the service and its tests need on this machine (run as root):
# MariaDB standing in for MySQL, with the database and user of App.config's ConnectionString_local and the schema;
# the SMTP server (aiosmtpd on 127.0.0.1:2525; each mail lands as a file in /tmp/ws_AutoMailService/mail/new);
# the stand-in for the lab system's report page (stubs/report_page.py on 127.0.0.1:8089, App.config's WebPath).
set -e
cd "$(dirname "$0")"
if ! command -v mariadb >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server python3-aiosmtpd
fi
service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS labmail;
  CREATE USER IF NOT EXISTS 'labmail'@'127.0.0.1' IDENTIFIED BY 'labmail';
  GRANT ALL ON labmail.* TO 'labmail'@'127.0.0.1';"
mariadb labmail < src/WebServiceSendEmail/ws_AutoMailService/schema.sql
mkdir -p /tmp/ws_AutoMailService
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
listening 2525 || { setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/ws_AutoMailService/mail \
  </dev/null >/tmp/ws_AutoMailService/smtp.log 2>&1 & }
listening 8089 || { setsid /usr/bin/python3 stubs/report_page.py </dev/null >/tmp/ws_AutoMailService/report_page.log 2>&1 & }
for i in $(seq 50); do listening 2525 && listening 8089 && exit 0; sleep 0.2; done
echo "SMTP server or report page did not start: see /tmp/ws_AutoMailService/*.log" >&2; exit 1
