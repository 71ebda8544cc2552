#!/usr/bin/env bash
# Builds the two native stand-ins into stubs/build/: the kernel32 library and the app.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/build"
gcc -O2 -Wall -shared -fPIC -o "$here/build/libkernel32.so" "$here/kernel32.c"
gcc -O2 -Wall -o "$here/build/印小帮_app.exe" "$here/imposition_app.c" "$here/kernel32.c"
