#!/bin/sh
# Stand-in for the card terminal (a device, not rebuilt here): it answers each request line with
# "APPROVED <request>".
#   sh stubs/terminal.sh 8020        listens on 127.0.0.1:8020
#   sh stubs/terminal.sh /dev/ttyS9  makes a pseudo-terminal at that name
case "$1" in
  answer) exec sed -u 's/^/APPROVED /' ;;
  /*) exec socat PTY,link="$1",raw,echo=0 EXEC:"sh $0 answer" ;;
  *) exec socat TCP-LISTEN:"$1",bind=127.0.0.1,reuseaddr,fork EXEC:"sh $0 answer" ;;
esac
