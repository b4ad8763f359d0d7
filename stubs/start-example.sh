#!/usr/bin/env bash
# Starts the example host program (example/) with the stand-ins it needs here: the IP camera stand-in on
# loopback, the MediaMTX stand-in packed as the bundled archive, and stubs/bin (systemctl, lsblk) first on
# PATH, also for sudo. Its arguments go on to the example, e.g. --Recordings:UsbLabel=OTHER.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/stubs/bin
service=raltevex-recordings
export USB_STICK_IMAGE=${USB_STICK_IMAGE:-$root/stubs/usb-stick.img}

# sudo, and exFAT for the USB stick image (this kernel has no FAT driver; exfat-fuse mounts it).
missing=()
command -v sudo >/dev/null || missing+=(sudo)
command -v mkfs.exfat >/dev/null || missing+=(exfatprogs)
[[ -x /sbin/mount.exfat-fuse ]] || missing+=(exfat-fuse)
if ((${#missing[@]})); then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
if ! grep -qw exfat /proc/filesystems && [[ ! -e /sbin/mount.exfat ]]; then
  ln -s mount.exfat-fuse /sbin/mount.exfat
fi
if [[ ! -f $USB_STICK_IMAGE ]]; then
  truncate -s 256M "$USB_STICK_IMAGE" && mkfs.exfat -L RECORDINGS "$USB_STICK_IMAGE" >/dev/null
fi

dotnet build "$root/RalteVex.Recordings.slnx" -c Release -v quiet -nologo -clp:ErrorsOnly
out=$root/example/bin/Release/net10.0
case $(uname -m) in
  x86_64) rid=linux-x64 arch=amd64 ;;
  aarch64) rid=linux-arm64 arch=arm64 ;;
  armv7l) rid=linux-arm arch=armv7 ;;
  *) echo "no MediaMTX stand-in for $(uname -m)" >&2; exit 1 ;;
esac
publish=$(mktemp -d)
dotnet publish "$root/stubs/MediaMtx/MediaMtx.csproj" -c Release -r "$rid" --self-contained false \
  -p:PublishSingleFile=true -o "$publish" -v quiet -nologo -clp:ErrorsOnly
mkdir -p "$out/mediamtx"
tar -czf "$out/mediamtx/mediamtx_linux_$arch.tar.gz" -C "$publish" mediamtx
rm -rf "$publish"

# sudo runs programs from its own secure_path, so stubs/bin is put first there too while the example runs.
sudoers=/etc/sudoers.d/raltevex-example-stubs
echo "Defaults secure_path=\"$bin:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin\"" > "$sudoers"
chmod 440 "$sudoers"
export PATH=$bin:$PATH

dotnet "$root/stubs/OnvifCamera/bin/Release/net10.0/OnvifCamera.dll" 18080 18554 admin secret > /tmp/onvif-camera.log 2>&1 &
camera=$!

cleanup() {
  kill "$camera" 2>/dev/null || true
  systemctl stop "$service" || true
  mounted=$(lsblk | grep -o '"mountpoint":"[^"]*"' | cut -d'"' -f4 || true)
  [[ -n $mounted ]] && umount "$mounted" || true
  rm -f "$sudoers"
}
trap cleanup EXIT

cd "$root/example"
dotnet "$out/RalteVex.Recordings.Example.dll" "$@"
