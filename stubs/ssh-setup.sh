#!/bin/sh
# Stands in for the SSH/SCP host a backup target (RemoteProtocol Scp) talks to: Debian's openssh-server listening on
# 127.0.0.1:9122 only, own host keys and config under stubs/.run/ssh, user "stubbackup" (password "test-pass" and a key
# pair made here), uploads go to /home/stubbackup/backups. Run as root: sh stubs/ssh-setup.sh   Stop: sh stubs/ssh-setup.sh stop
set -eu
PORT=${SSH_PORT:-9122}
USER_NAME=stubbackup
PASS=test-pass
DIR=$(cd "$(dirname "$0")" && pwd)/.run/ssh
mkdir -p "$DIR"
if [ "${1:-}" = stop ]; then
  [ -f "$DIR/sshd.pid" ] && kill "$(cat "$DIR/sshd.pid")" && rm -f "$DIR/sshd.pid" && echo "sshd stopped"
  exit 0
fi
[ "$(id -u)" = 0 ] || { echo "run as root" >&2; exit 1; }
if [ ! -x /usr/sbin/sshd ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y --no-install-recommends openssh-server >/dev/null 2>&1 || { apt-get update >/dev/null && apt-get install -y --no-install-recommends openssh-server >/dev/null; }
fi
if id "$USER_NAME" >/dev/null 2>&1; then
  grep -q "^$USER_NAME:.*stub backup" /etc/passwd || { echo "user $USER_NAME exists and is not ours; set USER_NAME" >&2; exit 1; }
else useradd -m -c "stub backup" -s /bin/sh "$USER_NAME"; fi
echo "$USER_NAME:$PASS" | chpasswd
HOME_DIR=$(getent passwd "$USER_NAME" | cut -d: -f6)
install -d -o "$USER_NAME" -m 755 "$HOME_DIR/backups"
[ -f "$DIR/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_ed25519"
[ -f "$DIR/host_rsa" ] || ssh-keygen -q -t rsa -b 3072 -N '' -f "$DIR/host_rsa"
[ -f "$DIR/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C "$USER_NAME@stubs" -f "$DIR/id_ed25519"
[ -f "$DIR/id_rsa" ] || ssh-keygen -q -t rsa -b 3072 -m PEM -N '' -C "$USER_NAME@stubs" -f "$DIR/id_rsa"
cat "$DIR/id_ed25519.pub" "$DIR/id_rsa.pub" > "$DIR/authorized_keys"
chmod 644 "$DIR/authorized_keys"
cat > "$DIR/sshd_config" <<EOF
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/host_ed25519
HostKey $DIR/host_rsa
PidFile $DIR/sshd.pid
AuthorizedKeysFile $DIR/authorized_keys
StrictModes no
PubkeyAuthentication yes
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
EOF
mkdir -p /run/sshd
[ -f "$DIR/sshd.pid" ] && kill "$(cat "$DIR/sshd.pid")" 2>/dev/null && sleep 1 || true
/usr/sbin/sshd -f "$DIR/sshd_config" -E "$DIR/sshd.log"
sleep 1
echo "sshd on 127.0.0.1:$PORT (pid $(cat "$DIR/sshd.pid")), user $USER_NAME / $PASS, remote path $HOME_DIR/backups"
echo "private keys: $DIR/id_ed25519 (OpenSSH), $DIR/id_rsa (PEM)"
for k in "$DIR/host_ed25519.pub" "$DIR/host_rsa.pub"; do ssh-keygen -l -E sha256 -f "$k"; ssh-keygen -l -E md5 -f "$k"; done
