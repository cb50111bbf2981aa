# Stand-in for the instrument's logging script (sourced by the starter: `Starter logging ARGS`):
# records the requested trace/comm-log switches (--trace, --off, --commlog, --nocommlog).
. /opt/firmware/act/scripts/record.sh
for arg in "$@"; do
   case "$arg" in
      --trace|--off|--commlog|--nocommlog) ;;
      *) echo "unknown option '$arg'" >&2; return 1 2>/dev/null || exit 1 ;;
   esac
done
record "logging $*"
