#!/bin/bash
# Stand-in for the real FTP server (outside code, not rebuilt): installs Debian's python3-pyftpdlib if needed,
# points the server host names at 127.0.0.1 and starts ftpserver.py in the background (FTP_ROOT, default /tmp/bonssav-ftp),
# from its root folder, which stays when the folder it was called from is deleted.
# Does nothing when the port already answers.
set -e
DIR="$(cd "$(dirname "$0")" && pwd)"
export FTP_ROOT="${FTP_ROOT:-/tmp/bonssav-ftp}" FTP_PORT="${FTP_PORT:-21}"
answers() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT && head -c 3 <&3 | grep -q 220" 2>/dev/null; }

grep -q "ftp-demo.example" /etc/hosts || echo "127.0.0.1 ftp.example ftp-demo.example ftp-test.example" >> /etc/hosts
answers && exit 0

if ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-pyftpdlib >/dev/null
fi

mkdir -p "$FTP_ROOT"
cd "$FTP_ROOT"
nohup /usr/bin/python3 "$DIR/ftpserver.py" >"$FTP_ROOT.log" 2>&1 &
echo $! >"$FTP_ROOT.pid"
for i in $(seq 1 50); do answers && exit 0; sleep 0.2; done
echo "FTP server did not answer on port $FTP_PORT, see $FTP_ROOT.log" >&2
exit 1
