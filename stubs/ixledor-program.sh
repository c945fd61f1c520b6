#!/bin/sh
# Stand-in for the Ixledor programs that Shutdown stops (Ixledor, IxledorService, Ixledord, DualServer); they are not in this repository.
# Usage: sh stubs/ixledor-program.sh NAME EXITFILE
# Runs as a process named NAME (a copy of sh under that name) until EXITFILE exists, then exits.
dir=$(mktemp -d)
cp /bin/sh "$dir/$1"
exec "$dir/$1" -c 'while [ ! -e "$1" ]; do sleep 0.1; done; rm -r "$0"' "$dir" "$2"
