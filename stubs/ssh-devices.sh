#!/bin/sh
# Stand-in for the radar and tracker units, devices these machines lack. Debian's OpenSSH server
# does the SSH and SCP work; each unit is a busybox device root where the client's commands run
# for real: the radar on 127.0.0.1:22, the tracker on 127.0.0.1:50022. reboot, halt, date,
# hwclock and the unit's tools are this stand-in's own scripts: they record what they were asked
# in the unit's /var/log/stub.log and print a line. Run again, it replaces the stand-in it started.
# Run as root: stubs/ssh-devices.sh [RADAR_OS_VERSION] [TRACKER_OS_VERSION] [APPS_VERSION]
# (OS 1.x is Orca, 3.x NavOS, 4.x NavOS64). The client key is $BASE/keys/client.key.
set -e
BASE=${TUNGSTEN_STUB_ROOT:-/srv/tungsten-stub}

if [ -f "$BASE/sshd.pid" ]; then
    kill "$(cat "$BASE/sshd.pid")" 2>/dev/null || true
    sleep 1
fi
rm -rf "$BASE/radar" "$BASE/tracker"
mkdir -p "$BASE/keys" /run/sshd
chmod 755 "$BASE"
[ -f "$BASE/host.key" ] || ssh-keygen -q -t ed25519 -N '' -f "$BASE/host.key"
[ -f "$BASE/keys/client.key" ] || ssh-keygen -q -t rsa -m PEM -N '' -f "$BASE/keys/client.key"

unit() {
    R="$BASE/$1"
    mkdir -p "$R/bin" "$R/usr/bin" "$R/dev" "$R/etc" "$R/root/.ssh" "$R/tmp" "$R/var/log" \
        "$R/systemconfig" "$R/firmware/apps" "$R/firmware/current/apps" "$R/firmware/fpga" "$R/firmware/current/fpga"
    chmod 1777 "$R/tmp"
    # The unit's shell is dash, not busybox's own: busybox sh runs its applets (date -s among
    # them) in place of the stand-in's scripts, and those would act on this machine.
    cp /bin/busybox "$R/bin/busybox"
    for applet in cat touch rm cp tar gzip ps grep killall mkdir ls printf; do
        ln -s busybox "$R/bin/$applet"
    done
    cp /bin/dash "$R/bin/sh"
    printf '#!/bin/sh\nexec /bin/sh "$@"\n' > "$R/bin/bash"
    cp /usr/bin/scp "$R/usr/bin/scp"
    for lib in $(ldd /usr/bin/scp /bin/dash | grep -o '/[^ ]*' | grep -v :); do
        mkdir -p "$R$(dirname "$lib")"
        cp -L "$lib" "$R$lib"
    done
    echo 'root:x:0:0:root:/root:/bin/bash' > "$R/etc/passwd"
    echo 'root:x:0:' > "$R/etc/group"
    mknod -m 666 "$R/dev/null" c 1 3
    echo "$2" > "$R/etc/os-version"
    echo "$3" > "$R/firmware/apps/version"
    echo "$3" > "$R/firmware/current/apps/version"
    echo "$1 unit started, OS $2, apps $3" > "$R/var/log/messages"
    cp "$BASE/keys/client.key.pub" "$R/root/.ssh/authorized_keys"
    for tool in bin/reboot bin/halt bin/date bin/hwclock \
        firmware/apps/daemonshutdown firmware/apps/stress.sh firmware/apps/powerreset firmware/apps/directdriveupgrade firmware/apps/flashfpga; do
        printf '#!/bin/sh\necho "${0##*/} $*" >> /var/log/stub.log\necho "${0##*/}: stand-in asked [$*]"\n' > "$R/$tool"
        [ "${tool#firmware/apps/}" = "$tool" ] || cp "$R/$tool" "$R/firmware/current/apps/${tool#firmware/apps/}"
    done
    chmod 755 "$R/bin/bash" "$R/bin/reboot" "$R/bin/halt" "$R/bin/date" "$R/bin/hwclock" "$R"/firmware/apps/* "$R"/firmware/current/apps/*
}
unit radar "${1:-3.1.0}" "${3:-2.4.0}"
unit tracker "${2:-3.1.0}" "${3:-2.4.0}"

cat > "$BASE/sshd_config" <<CONFIG
ListenAddress 127.0.0.1:22
ListenAddress 127.0.0.1:50022
HostKey $BASE/host.key
PidFile $BASE/sshd.pid
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
Match LocalPort 22
    ChrootDirectory $BASE/radar
    AuthorizedKeysFile $BASE/radar/root/.ssh/authorized_keys
Match LocalPort 50022
    ChrootDirectory $BASE/tracker
    AuthorizedKeysFile $BASE/tracker/root/.ssh/authorized_keys
CONFIG
/usr/sbin/sshd -f "$BASE/sshd_config"
echo "Radar unit on 127.0.0.1:22, tracker unit on 127.0.0.1:50022, roots under $BASE, key folder $BASE/keys"
