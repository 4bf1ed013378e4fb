#!/usr/bin/env bash
# Installs and starts what Revamp needs on this machine (Debian, run as root); safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

# Mono with mono-service and mcs, PostgreSQL, OpenSSH's sshd, nginx and fastcgi-mono-server4.
for cmd in mono-service mcs pg_ctlcluster sshd nginx fastcgi-mono-server4; do
  if ! PATH=$PATH:/usr/sbin command -v $cmd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service postgresql openssh-server nginx mono-fastcgi-server4 >/dev/null
    break
  fi
done

# PostgreSQL stands in for the Oracle server.
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
export PGOPTIONS=--client-min-messages=warning
until pg_isready -q -h 127.0.0.1; do sleep 1; done
su postgres -c "psql -q -tc \"select 1 from pg_roles where rolname = 'revamp'\" | grep -q 1 || psql -q -c \"create role revamp login password 'revamp'\""
for db in revamp revamp_test; do
  su postgres -c "psql -q -tc \"select 1 from pg_database where datname = '$db'\" | grep -q 1 || createdb -O revamp $db"
  PGPASSWORD=revamp psql -q -h 127.0.0.1 -U revamp -d $db -v ON_ERROR_STOP=1 -f database/revamp.sql
done

# SFTP server for the Zentevik service: OpenSSH's sshd on 127.0.0.1:2222 with its own config and
# host key, and the login zentevik whose outbound folder receives the vendor's files.
mkdir -p /etc/revamp-sshd /run/sshd
[ -f /etc/revamp-sshd/ssh_host_ed25519_key ] || ssh-keygen -q -t ed25519 -N '' -f /etc/revamp-sshd/ssh_host_ed25519_key
cat > /etc/revamp-sshd/sshd_config <<'CONF'
ListenAddress 127.0.0.1
Port 2222
HostKey /etc/revamp-sshd/ssh_host_ed25519_key
PidFile /run/revamp-sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers zentevik
Subsystem sftp internal-sftp
CONF
id zentevik >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin zentevik
echo 'zentevik:zentevik-local' | chpasswd
install -d -o zentevik -g zentevik -m 755 /home/zentevik/outbound
if ! { [ -f /run/revamp-sshd.pid ] && kill -0 "$(cat /run/revamp-sshd.pid)" 2>/dev/null; }; then
  /usr/sbin/sshd -f /etc/revamp-sshd/sshd_config
fi
# The service checks the server's key against this fingerprint.
fingerprint=$(ssh-keygen -lf /etc/revamp-sshd/ssh_host_ed25519_key.pub | awk '{print $2}')
echo "insert into system_parameters values ('ZENTEVIK_SFTP_HOSTKEY', :'fp') on conflict (parameter_name) do update set parameter_value = excluded.parameter_value" |
  PGPASSWORD=revamp psql -q -h 127.0.0.1 -U revamp -d revamp -v ON_ERROR_STOP=1 -v fp="$fingerprint"
