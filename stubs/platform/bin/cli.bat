#!/usr/bin/env bash
# Stand-in for the print-management server's command line (bin/cli.bat), which keeps its service
# registry. "services:put JSON" stores the registration in services/REFERENCE.json beside this
# script; "services:delete REFERENCE" removes it.
set -eu
registry="$(dirname "$0")/services"
mkdir -p "$registry"
case "${1:-}" in
  services:put)
    reference=$(printf '%s' "$2" | sed -n 's/.*"reference":"\([^"]*\)".*/\1/p')
    [ -n "$reference" ] || { echo "services:put: no reference in $2" >&2; exit 2; }
    printf '%s\n' "$2" > "$registry/$reference.json"
    echo "registered $reference" ;;
  services:delete)
    rm -f "$registry/$2.json"
    echo "unregistered $2" ;;
  *)
    echo "usage: cli.bat services:put JSON | services:delete REFERENCE" >&2; exit 2 ;;
esac
