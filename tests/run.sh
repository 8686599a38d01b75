#!/usr/bin/env bash
# Starts a real OpenSSH server (Debian's openssh-server) on 127.0.0.1 for the tests,
# runs `dotnet test`, and stops the server again.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

if [ ! -x /usr/sbin/sshd ] || [ ! -x /usr/lib/openssh/sftp-server ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi

export ZALTABEX_SSH_HOST=127.0.0.1
export ZALTABEX_SSH_PORT=${ZALTABEX_SSH_PORT:-2222}
export ZALTABEX_SSH_USER=zaltabextest
export ZALTABEX_SSH_PASSWORD=Zb-test-pw-1
export ZALTABEX_SSH_HOSTKEYS=$(mktemp -d /tmp/zaltabex-sshd.XXXXXX)
work=$ZALTABEX_SSH_HOSTKEYS

id "$ZALTABEX_SSH_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$ZALTABEX_SSH_USER"
echo "$ZALTABEX_SSH_USER:$ZALTABEX_SSH_PASSWORD" | chpasswd
home=$(getent passwd "$ZALTABEX_SSH_USER" | cut -d: -f6)
install -d -o "$ZALTABEX_SSH_USER" -m 700 "$home/.ssh"
install -o "$ZALTABEX_SSH_USER" -m 600 /dev/null "$home/.ssh/authorized_keys"
export ZALTABEX_SSH_AUTHORIZED_KEYS=$home/.ssh/authorized_keys

ssh-keygen -q -t ed25519 -N '' -f "$work/ssh_host_ed25519_key"
for bits in 256 384 521; do
    ssh-keygen -q -t ecdsa -b $bits -N '' -f "$work/ssh_host_ecdsa${bits}_key"
done
ssh-keygen -q -t rsa -b 3072 -N '' -f "$work/ssh_host_rsa_key"
echo "ZaltaBex test server" > "$work/banner"

cat > "$work/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $ZALTABEX_SSH_PORT
HostKey $work/ssh_host_ed25519_key
HostKey $work/ssh_host_ecdsa256_key
HostKey $work/ssh_host_ecdsa384_key
HostKey $work/ssh_host_ecdsa521_key
HostKey $work/ssh_host_rsa_key
PidFile $work/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
AuthorizedKeysFile .ssh/authorized_keys
PermitRootLogin no
MaxAuthTries 30
MaxSessions 50
MaxStartups 100
AllowTcpForwarding yes
Banner $work/banner
AcceptEnv ZALTABEX_TEST_VAR
RekeyLimit 1M
Subsystem sftp /usr/lib/openssh/sftp-server
CONF

mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"
trap 'kill "$(cat "$work/sshd.pid")" 2>/dev/null || true' EXIT
for _ in $(seq 50); do
    [ -s "$work/sshd.pid" ] && (echo > "/dev/tcp/127.0.0.1/$ZALTABEX_SSH_PORT") 2>/dev/null && break
    sleep 0.1
done

cd "$root"
set +e
dotnet test ZaltaBex.slnx 2>&1 | tee "$work/test.log"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "^(Passed|Failed)!" "$work/test.log" | tail -1 || true)
passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$summary")
failed=$(sed -nE 's/.*Failed: *([0-9]+),.*/\1/p' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
