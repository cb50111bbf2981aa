# Stand-in for the instrument's settings script (sourced by the starter: `Starter setting ARGS`).
# --dump prints the settings read from this machine; NAME=VALUE or --NAME VALUE records a setting.
state=/var/lib/peldetix-device-os/settings
touch "$state"
setting() { grep -m1 "^$1: " "$state" | cut -d' ' -f2-; }
if [ "${1:-}" = "--dump" ]; then
   route=$(ip -4 route show default 2>/dev/null | awk '{print $3; exit}')
   cidr=$(ip -4 -o addr show scope global 2>/dev/null | awk '{print $4; exit}')
   bits=${cidr#*/}
   if [ -n "$cidr" ]; then
      mask=$(( 0xffffffff ^ ((1 << (32 - bits)) - 1) ))
      netmask="$(( (mask >> 24) & 255 )).$(( (mask >> 16) & 255 )).$(( (mask >> 8) & 255 )).$(( mask & 255 ))"
   fi
   name=$(setting hostname); zone=$(setting timezone)
   echo "hostname: ${name:-$(hostname)}"
   echo "timestamp: $(date +%s)"
   echo "timezone: ${zone:-$(cat /etc/timezone 2>/dev/null)}"
   echo "ipaddress: ${cidr%/*}"
   echo "netmask: ${netmask:-}"
   echo "gateway: ${route:-}"
   echo "osversion: $(cat /REVISION 2>/dev/null || { . /etc/os-release; echo "$VERSION_ID"; })"
   echo "osbuild: $(cat /REVBUILD 2>/dev/null || date -r /etc/os-release +%Y%m%d%H%M%S)"
   echo "swversion: $(cat /opt/firmware/act/REVISION 2>/dev/null)"
   echo "swbuild: $(cat /opt/firmware/act/REVBUILD 2>/dev/null)"
else
   while [ $# -gt 0 ]; do
      case "$1" in
         --*=*) name=${1#--}; value=${name#*=}; name=${name%%=*}; shift ;;
         --*) name=${1#--}; value=${2:-}; shift 2 || shift ;;
         *=*) name=${1%%=*}; value=${1#*=}; shift ;;
         *) echo "unknown setting '$1'" >&2; return 1 2>/dev/null || exit 1 ;;
      esac
      sed -i "/^$name: /d" "$state"
      echo "$name: $value" >> "$state"
   done
fi
