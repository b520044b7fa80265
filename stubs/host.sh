#!/usr/bin/env bash
# Runs a command with what this machine needs in place of Windows:
# an X display from Xvfb, so that MyFeig (a Form) can be created under Mono.
set -eu
# Mono 6.8 sets DTR while it opens a serial port, and a pseudo-terminal refuses that ioctl,
# so SerialPort.Open() on the bootloader stand-in's pty throws. This copy of Mono's config maps
# that one call (set_signal) to a harmless one; a real serial port needs none of it.
export MONO_CONFIG="${TMPDIR:-/tmp}/config-mono.$$"
trap 'rm -f "$MONO_CONFIG"' EXIT
sed '/dll="MonoPosixHelper"/i <dllmap dll="MonoPosixHelper" os="!windows"><dllentry dll="libc.so.6" name="set_signal" target="getpid"/></dllmap>' \
    /etc/mono/config > "$MONO_CONFIG"
xvfb-run -a "$@"
