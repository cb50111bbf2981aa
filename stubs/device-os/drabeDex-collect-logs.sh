# Stand-in for the instrument's log collector (sourced by the starter: `Starter collect-logs FILE`):
# zips the log folder /var/www/drabedex-log into FILE.
if [ -z "${1:-}" ]; then echo "no output file given" >&2; return 1 2>/dev/null || exit 1; fi
( cd /var/www/drabedex-log && python3 -m zipfile -c "$1" . )
