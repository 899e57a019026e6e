#!/bin/sh
# Stand-in for the Zebra label printer (a device, not rebuilt here), handed on to netcat-openbsd:
# listens on 127.0.0.1 at port $1 (9100), keeps listening after each connection,
# and appends every job it receives, byte for byte, to the file $2 (standard output without one).
exec nc -dlk 127.0.0.1 "${1:-9100}" >> "${2:-/dev/stdout}"
