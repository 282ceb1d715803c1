#!/usr/bin/env bash
# Stand-in for a network device reached over SSH: starts an sshd of its own on 127.0.0.1 (port 2222, or
# $FAKE_SSH_PORT) whose only user logs straight into the fake device of stubs/FakeDevice (a Cisco switch at
# its '#' prompt). The system's own sshd is left alone. Run as root on Debian; running it again only
# refreshes the program and the sshd settings, keeping the configuration file and the host key.
set -euo pipefail
PORT=${FAKE_SSH_PORT:-2222}
USER_NAME=fakedevice
PASSWORD=fake-device-pw
DIR=/var/lib/switchkeep-fakedevice
HERE=$(cd "$(dirname "$0")" && pwd)
EXE=$HERE/FakeDevice/bin/Debug/net48/FakeDevice.exe

if [ ! -x /usr/sbin/sshd ] || ! command -v mono >/dev/null; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q openssh-server mono-devel
fi
[ -f "$EXE" ] || dotnet build "$HERE/FakeDevice/FakeDevice.csproj" -v q
mkdir -p "$DIR" /run/sshd
chmod 755 "$DIR"
cp "$EXE" "$DIR/FakeDevice.exe"
[ -f "$DIR/config.txt" ] || printf 'hostname fake-sw1\n!\ninterface GigabitEthernet0/1\n description uplink\n!\nend\n' > "$DIR/config.txt"
[ -f "$DIR/audit.txt" ] || : > "$DIR/audit.txt"
chmod 644 "$DIR/config.txt" "$DIR/audit.txt"
[ -f "$DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
id "$USER_NAME" >/dev/null 2>&1 || useradd --create-home --shell /bin/sh "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd

# The session gets a raw terminal, so the fake device sees every key as over Telnet and echoes by itself.
cat > "$DIR/sshd_config" <<EOF
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $DIR/sshd.pid
AllowUsers $USER_NAME
PasswordAuthentication yes
KbdInteractiveAuthentication yes
UsePAM yes
PrintMotd no
PrintLastLog no
ForceCommand stty raw -echo 2>/dev/null; exec mono $DIR/FakeDevice.exe --vendor cisco --config $DIR/config.txt --audit $DIR/audit.txt
EOF
/usr/sbin/sshd -t -f "$DIR/sshd_config"
if [ -f "$DIR/sshd.pid" ] && kill -0 "$(cat "$DIR/sshd.pid")" 2>/dev/null; then
  kill -HUP "$(cat "$DIR/sshd.pid")"
else
  /usr/sbin/sshd -f "$DIR/sshd_config"
fi
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done

echo "Fake SSH device (cisco) on 127.0.0.1 port $PORT"
echo "  user $USER_NAME, password $PASSWORD"
echo "  configuration (read on every backup, edit it to make a change): $DIR/config.txt"
echo "  audit log lines: $DIR/audit.txt"
echo "  add it: FAKE_PW=$PASSWORD switchkeep-cli add --name ssh-sw --host 127.0.0.1 --port $PORT --vendor cisco --user $USER_NAME --password-env FAKE_PW"
