#!/usr/bin/env bash
# Stops what up.sh started (only sshd with the argument "sshd") and removes its network namespace.
set -uo pipefail
S=/tmp/osviewer-servers NS=osvtest-dlna
alive() { local s; s=$(ps -o stat= -p "$1") && [[ $s != Z* ]]; } # pid 1 may reap late
tree() { local c; for c in $(ps -o pid= --ppid "$1"); do tree "$c"; done; echo "$1"; }
term() { # pids: stopped, then killed if still there after 5 s
    local p
    kill "$@" 2> /dev/null
    for _ in $(seq 50); do
        for p; do alive "$p" && break; p=; done
        [ -z "$p" ] && return 0
        sleep 0.1
    done
    kill -9 "$@" 2> /dev/null
}
stop() { # pidfile command-name: the process there and its descendants
    local pid
    pid=$(cat "$1" 2> /dev/null) || return 0
    rm -f "$1"
    [ "$(ps -o comm= -p "$pid")" = "$2" ] && term $(tree "$pid")
}
stop "$S/sshd.pid" sshd
[ "${1:-}" = sshd ] && exit 0
stop "$S/vsftpd.pid" vsftpd
stop "$S/samba/smbd.pid" smbd
stop "$S/samba/samba-dcerpcd.pid" samba-dcerpcd
stop "$S/apache/httpd.pid" apache2
if ip netns list | grep -qw $NS; then
    pids=$(ip netns pids $NS)
    [ -z "$pids" ] || term $pids
    ip netns del $NS
fi
! ip link show osv-veth0 > /dev/null 2>&1 || ip link del osv-veth0
exit 0
