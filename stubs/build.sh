#!/bin/sh
# Builds the Windows stand-in into stubs/lib: libuser32.so and its other DLL names as links, and
# mono.config, Mono's own configuration less its mapping of kernel32.dll into the runtime, so that
# kernel32 calls reach libkernel32.so too (run with MONO_CONFIG pointing at it).
set -e
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/libuser32.so win32.c -lpthread
for n in kernel32 shell32 gdi32 dwmapi shlwapi; do ln -sf libuser32.so "lib/lib$n.so"; done
sed '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' /etc/mono/config > lib/mono.config
