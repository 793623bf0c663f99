#!/usr/bin/env bash
# Builds the MiviRa device stand-in (mivira_device.c) as the three device libraries and puts them
# into the folder where 005_mivira looks for them (default /lib; needs root).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dest="${1:-/lib}"
for lib in libIOs_Module.so libRTU_Module.so libGPS2_Module.so; do
  gcc -shared -fPIC -O2 -o "$dest/$lib" "$here/mivira_device.c" -lm
done
