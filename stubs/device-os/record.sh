# Stand-in helper of the device-os stand-ins: records that a device program was asked to run.
record() {
   echo "$(date '+%Y-%m-%d %H:%M:%S') $*" >> /var/lib/peldetix-device-os/requests.log
}
