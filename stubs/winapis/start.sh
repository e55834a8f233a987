#!/bin/bash
# What the WinAPIs stand-in (user32 over loopback, see WinAPIs.cs) needs on the machine: an X server for the
# windows (Xvfb; the tests start their own display) and libXss, from which GetLastInputTime reads the user's
# idle time (without it the idle time is always 0). Installs what is missing; quiet when all is there.
set -e
if ! command -v Xvfb >/dev/null || ! ldconfig -p | grep -q 'libXss\.so\.1 '; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq xvfb libxss1 >/dev/null
fi
