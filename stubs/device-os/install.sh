#!/usr/bin/env bash
# Stand-in for the instrument's operating system: installs the built starter (024) at
# /opt/firmware/act/Starter and a plain stand-in for each device-only program it runs.
# Run as root. This machine's own reboot, chvt, openvt and connmanctl are never replaced.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/../.." && pwd)"

mkdir -p /opt/firmware/act/scripts /var/www/drabedex-log /var/lib/peldetix-device-os /media/peldetix/usb1
PELDETIX_BUILD_ID=device-os dotnet publish "$repo/Peldetix.DrabeDex.Tools.Starter/Peldetix.DrabeDex.Tools.Starter.csproj" \
   -c Release -o /opt/firmware/act/starter --nologo -v quiet >/dev/null
ln -sf /opt/firmware/act/starter/Peldetix.DrabeDex.Tools.Starter /opt/firmware/act/Starter
# The system's version and build (this machine's release and its date), which the server reads.
(. /etc/os-release; echo "${VERSION_ID:-0}") > /REVISION
date -r /etc/os-release +%Y%m%d%H%M%S > /REVBUILD
# The software's version and build, which the settings script reports beside the system's.
install -m 644 "$repo/Peldetix.WebUI.Server/REVISION" "$repo/Peldetix.WebUI.Server/REVBUILD" /opt/firmware/act/

for script in record.sh drabeDex-settings.sh drabeDex-logging.sh drabeDex-collect-logs.sh; do
   install -m 755 "$here/$script" /opt/firmware/act/scripts/$script
done
for program in eject-usb remount-usb upgrade-restart start-bypass; do
   install -m 755 "$here/$program" /usr/bin/$program
done
echo "device-os stand-ins installed; USB root /media/peldetix (stick usb1)"
