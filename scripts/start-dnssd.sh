#!/usr/bin/env bash
# Starts the DNS-SD service: the D-Bus system bus if none answers, then avahi-daemon inside a
# network namespace of its own with loopback alone, so no mDNS packet leaves the machine.
# Clients in the normal namespace reach the daemon over D-Bus. Safe to run again.
set -eu
here=$(cd "$(dirname "$0")" && pwd)

if ! dbus-send --system --print-reply --dest=org.freedesktop.DBus / org.freedesktop.DBus.GetId >/dev/null 2>&1; then
    mkdir -p /run/dbus
    rm -f /run/dbus/pid
    dbus-uuidgen --ensure
    dbus-daemon --system --fork
fi
# picks up the avahi policy when the bus was started before avahi was installed
dbus-send --system --type=method_call --dest=org.freedesktop.DBus / org.freedesktop.DBus.ReloadConfig

avahi_answers() {
    dbus-send --system --print-reply --dest=org.freedesktop.Avahi / org.freedesktop.Avahi.Server.GetVersionString >/dev/null 2>&1
}
if ! avahi_answers; then
    # a daemon that lost its bus, or a pid file left from an earlier boot, keeps a new one from starting
    pkill -x avahi-daemon && sleep 1 || true
    rm -f /run/avahi-daemon/pid
    unshare --net sh -c "ip link set lo up && ip link set lo multicast on && exec avahi-daemon --daemonize -f '$here/avahi-daemon.conf'"
fi
for _ in $(seq 50); do
    avahi_answers && exit 0
    sleep 0.2
done
echo "avahi-daemon did not come up on D-Bus" >&2
pgrep -a avahi-daemon >&2
exit 1
