#!/usr/bin/env bash
# Starts the configurator against the stand-ins, as root:
#   - the PG-411 device stand-in (stubs/Pg411Device) linked at /dev/ttyUSB0;
#   - the update-server stand-in (stubs/UpdateServer) answering https://updates.example.
# Everything runs in a private mount namespace: an empty tmpfs over /sys/class makes the port list
# show /dev/ttyUSB0 as it shows a real adapter, and a hosts file bind-mounted over /etc/hosts points
# updates.example at this machine for the program's process only. The program trusts the stand-in's
# certificate (made here with openssl) through SSL_CERT_FILE.
#
# Usage: sudo stubs/start.sh [--fw 0x0413] [--profile co|o2] [--records N] [--address N]
#                            [--update-version X.Y] [--update-files DIR] [--no-update-server]
# --update-version is what the update server answers (default: the program's own version);
# --update-files is the folder it serves the installer and the Linux zip from.
# The program needs an X display (DISPLAY); on a machine without one start Xvfb first.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

if [ "${PG411_NAMESPACE:-}" != 1 ]; then
    [ "$(id -u)" = 0 ] || { echo "start.sh must run as root (mount namespace, /dev link, port 443)" >&2; exit 1; }
    # The file dialogs (open/save configuration, archive, firmware) are GTK 3's on Linux.
    if ! ldconfig -p | grep -q libgtk-3.so.0; then
        apt-get update && apt-get install -y libgtk-3-0
    fi
    dotnet build "$root/ConfiguratorPG411.sln" -v q -nologo
    exec env PG411_NAMESPACE=1 unshare -m --propagation private "$0" "$@"
fi

device_args=()
update_version=""
update_files=""
update_server=1
while [ $# -gt 0 ]; do
    case "$1" in
        --fw|--profile|--records|--address) device_args+=("$1" "$2"); shift 2 ;;
        --update-version) update_version=$2; shift 2 ;;
        --update-files) update_files=$2; shift 2 ;;
        --no-update-server) update_server=0; shift ;;
        *) echo "unknown option $1" >&2; exit 2 ;;
    esac
done

bin=bin/Debug/net10.0
app="$root/src/$bin/ConfiguratorPG411"
work=$(mktemp -d)
pids=()
cleanup() {
    [ ${#pids[@]} -gt 0 ] && kill -TERM "${pids[@]}" 2>/dev/null
    wait 2>/dev/null
    rm -rf "$work"
}
trap cleanup EXIT

mount -t tmpfs none /sys/class

dotnet "$root/stubs/Pg411Device/$bin/Pg411Device.dll" --link /dev/ttyUSB0 "${device_args[@]}" &
pids+=($!)

if [ $update_server = 1 ]; then
    [ -n "$update_version" ] || update_version=$(sed -n 's:.*<Version>\([0-9]*\.[0-9]*\).*:\1:p' "$root/src/ConfiguratorPG411.csproj")
    openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=updates.example \
        -addext subjectAltName=DNS:updates.example -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
    { cat /etc/hosts; echo "127.0.0.1 updates.example"; } > "$work/hosts"
    mount --bind "$work/hosts" /etc/hosts
    dotnet "$root/stubs/UpdateServer/$bin/UpdateServer.dll" --version "$update_version" \
        --files "${update_files:-$work}" --cert "$work/cert.pem" --key "$work/key.pem" &
    pids+=($!)
    export SSL_CERT_FILE="$work/cert.pem"
fi

for _ in $(seq 100); do [ -L /dev/ttyUSB0 ] && break; sleep 0.1; done

cd "$root/src/$bin"
# The program shows and parses dates the Russian way (dd.MM.yyyy).
export LANG=ru_RU.UTF-8
"$app" || true
# Entering or leaving service mode restarts the program; wait for the new instance too.
while pgrep -f "^$app" >/dev/null; do sleep 1; done
