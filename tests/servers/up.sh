#!/usr/bin/env bash
# Installs (apt-get, when missing) and starts the servers that OSViewer.Remote's tests run
# against, without systemd; down.sh stops them. Run as root. State (configs made from the
# templates beside this file, pids, logs, keys) lives in /tmp/osviewer-servers.
# Contract for the tests:
#   user osvtest / password osvpass on every server.
#   data root /tmp/osviewer-servers/data (mode 0777, empty): tests create their files there.
#   FTP    127.0.0.1:2121, plain, passive ports 30000-30009, chrooted to the data root ("/").
#   SFTP   127.0.0.1:2222, password auth, files by absolute path /tmp/osviewer-servers/data/...
#          `bash tests/servers/up.sh sftp-rekey` gives sshd a new host key and restarts it.
#   SMB    127.0.0.1:4445, SMB2+, NTLMv2, share "media" = the data root.
#   WebDAV http://127.0.0.1:8080/dav/ and https://127.0.0.1:8443/dav/ (self-signed, CN=localhost,
#          SAN 127.0.0.1/localhost, /tmp/osviewer-servers/tls/cert.pem), Basic auth.
#   DLNA   minidlna "OSViewer Test" in netns osvtest-dlna on osv-veth1 10.231.0.2 (host side
#          osv-veth0 10.231.0.1; it cannot bind to loopback only). Listing from the test's
#          namespace: control URL http://10.231.0.2:8200/ctl/ContentDir. Media made here:
#          Music/tone.wav, Pictures/gray.jpg. Discovery (SSDP) must run inside the netns:
#          ip netns exec osvtest-dlna dotnet test <project> --no-build --filter Category=DlnaDiscovery
#          and every run outside it excludes them (--filter Category!=DlnaDiscovery).
set -euo pipefail
umask 022
here=$(cd "$(dirname "$0")" && pwd)
S=/tmp/osviewer-servers NS=osvtest-dlna DLNA=http://10.231.0.2:8200
export DEBIAN_FRONTEND=noninteractive
die() { echo "servers: $*" >&2; exit 1; }
wait_port() { # port [netns]
    for _ in $(seq 100); do
        ${2:+ip netns exec "$2"} ss -Hltn "sport = :$1" | grep -q . && return 0
        sleep 0.1
    done
    die "nothing listens on port $1"
}
conf() { sed "s|@S@|$S|g" "$here/$1" > "$S/$1"; }
start_sshd() {
    rm -f "$S"/ssh_host_key*
    ssh-keygen -q -t ed25519 -N '' -f "$S/ssh_host_key"
    mkdir -p /run/sshd
    /usr/sbin/sshd -f "$S/sshd_config" -E "$S/sshd.log"
    wait_port 2222
}
browse() { # ObjectID
    curl -sf -m 5 -H 'Content-Type: text/xml; charset="utf-8"' \
        -H 'SOAPACTION: "urn:schemas-upnp-org:service:ContentDirectory:1#Browse"' \
        -d "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:Browse xmlns:u=\"urn:schemas-upnp-org:service:ContentDirectory:1\"><ObjectID>$1</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><Filter>*</Filter><StartingIndex>0</StartingIndex><RequestedCount>100</RequestedCount><SortCriteria></SortCriteria></u:Browse></s:Body></s:Envelope>" \
        "$DLNA/ctl/ContentDir"
}

if [ "${1:-}" = sftp-rekey ]; then
    bash "$here/down.sh" sshd
    start_sshd
    exit 0
fi

missing=()
for p in vsftpd openssh-server samba apache2 minidlna openssl iproute2 procps python3 curl; do
    [ "$(dpkg-query -W -f='${db:Status-Status}' "$p" 2>/dev/null)" = installed ] || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
    echo "servers: installing ${missing[*]}"
    # Keeps the packages' own services from starting while they install.
    made=; [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod 755 /usr/sbin/policy-rc.d; made=1; }
    rc=0
    { apt-get -qq -o DPkg::Lock::Timeout=300 update &&
      apt-get -qq -y -o DPkg::Lock::Timeout=300 install --no-install-recommends "${missing[@]}"; } > /tmp/osviewer-servers-apt.log 2>&1 || rc=$?
    [ -z "$made" ] || rm -f /usr/sbin/policy-rc.d
    [ $rc = 0 ] || { tail -20 /tmp/osviewer-servers-apt.log >&2; die "apt-get failed"; }
fi

bash "$here/down.sh"
for port in 2121 2222 4445 8080 8443; do
    ! ss -Hltn "sport = :$port" | grep -q . || die "port $port is taken by another process"
done
rm -rf "$S"
mkdir -p "$S"/{data,vsftpd-empty,tls,minidlna,apache/dav,dlna/Music,dlna/Pictures} "$S"/samba/{private,lock,state,cache,ncalrpc}
id osvtest > /dev/null 2>&1 || useradd -r -U -M -d "$S/data" -s /bin/bash osvtest
echo osvtest:osvpass | chpasswd
chown osvtest:osvtest "$S/data" "$S/apache/dav"
chmod 0777 "$S/data"
for f in vsftpd.conf sshd_config smb.conf apache2.conf minidlna.conf; do conf "$f"; done

setsid /usr/sbin/vsftpd "$S/vsftpd.conf" > "$S/vsftpd.out" 2>&1 < /dev/null &
echo $! > "$S/vsftpd.pid"
wait_port 2121

start_sshd

printf 'osvpass\nosvpass\n' | smbpasswd -c "$S/smb.conf" -a -s osvtest > /dev/null
/usr/sbin/smbd -D -s "$S/smb.conf"
wait_port 4445

htpasswd -bc "$S/apache/htpasswd" osvtest osvpass 2> /dev/null
openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 30 -subj /CN=localhost \
    -addext 'subjectAltName=IP:127.0.0.1,DNS:localhost' -addext basicConstraints=critical,CA:FALSE \
    -keyout "$S/tls/key.pem" -out "$S/tls/cert.pem" 2> /dev/null
/usr/sbin/apache2 -f "$S/apache2.conf" -k start
wait_port 8080; wait_port 8443

# DLNA: its own namespace, reached only over the veth pair; no default route, IPv6 off on the link.
/usr/bin/python3 - "$S/dlna" <<'PY'
import struct, sys, wave
d = sys.argv[1]
w = wave.open(d + '/Music/tone.wav', 'wb'); w.setnchannels(1); w.setsampwidth(2); w.setframerate(8000)
w.writeframes(b''.join(struct.pack('<h', (i % 40 - 20) * 500) for i in range(4000))); w.close()
def seg(m, b): return b'\xff' + bytes([m]) + struct.pack('>H', len(b) + 2) + b
open(d + '/Pictures/gray.jpg', 'wb').write(  # 8x8 mid-gray baseline JPEG, one-code Huffman tables
    b'\xff\xd8' + seg(0xe0, b'JFIF\0\1\1\0\0\1\0\1\0\0') + seg(0xdb, b'\0' + b'\1' * 64)
    + seg(0xc0, b'\x08\0\x08\0\x08\1\1\x11\0') + seg(0xc4, b'\0\1' + b'\0' * 16)
    + seg(0xc4, b'\x10\1' + b'\0' * 16) + seg(0xda, b'\1\1\0\0\x3f\0') + b'\x3f\xff\xd9')
PY
ip netns add $NS
ip netns exec $NS sysctl -qw net.ipv6.conf.default.disable_ipv6=1
ip link add osv-veth0 type veth peer name osv-veth1 netns $NS
sysctl -qw net.ipv6.conf.osv-veth0.disable_ipv6=1
ip addr add 10.231.0.1/24 dev osv-veth0
ip link set osv-veth0 up
ip -n $NS addr add 10.231.0.2/24 dev osv-veth1
ip -n $NS link set lo up
ip -n $NS link set osv-veth1 up
ip -n $NS route add 224.0.0.0/4 dev osv-veth1
ip netns exec $NS /usr/sbin/minidlnad -f "$S/minidlna.conf" -P "$S/minidlna/minidlna.pid" -R
wait_port 8200 $NS
for _ in $(seq 100); do grep -q 'Scanning .* finished' "$S/minidlna/minidlna.log" 2> /dev/null && break; sleep 0.1; done
for _ in $(seq 50); do browse 0 2> /dev/null | grep -q 'TotalMatches>[1-9]' && break; sleep 0.2; done
browse 0 | grep -q 'TotalMatches>[1-9]' || die "minidlna gives no listing"
echo "servers: up (FTP 2121, SFTP 2222, SMB 4445, DAV 8080/8443 on 127.0.0.1; DLNA $DLNA/ctl/ContentDir)"
echo "servers: discovery: ip netns exec $NS dotnet test <project> --no-build --filter Category=DlnaDiscovery"
