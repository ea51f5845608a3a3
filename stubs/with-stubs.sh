#!/usr/bin/env bash
# Stand-ins for Windows and the workstation's devices on Debian: runs COMMAND with
# CUPS print queues whose jobs land in files, the spooler's raw API over CUPS, a
# scale on a pseudo-terminal, the vendor's update server and an installer launcher
# that only records; then stops what it started. What they write goes to $STUBS_OUT.
# Usage: stubs/with-stubs.sh COMMAND...
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
export STUBS_OUT="${STUBS_OUT:-/tmp/galvebex-stubs}"
mkdir -p "$STUBS_OUT/lib" "$STUBS_OUT/updates/hardware-service"

missing=()
for package in libgdiplus cups cups-client libcups2-dev socat gcc libc6-dev openssl ca-certificates chromium fonts-dejavu-core; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

pids=()
stop() { [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null; wait || true; }
trap stop EXIT

# The printers: cupsd, and three queues each sending its jobs to a listener that
# writes every job it receives to a file of its own under $STUBS_OUT/printers/<queue>/.
cups_up() { lpstat -r 2>/dev/null | grep -q "^scheduler is running"; }
if ! cups_up; then
    cupsd -f & pids+=($!)
    for _ in $(seq 50); do cups_up && break; sleep 0.2; done
fi
port=9100
for queue in Receipt80 OfficeA4 Greeting; do
    mkdir -p "$STUBS_OUT/printers/$queue"
    socat -u TCP-LISTEN:$port,bind=127.0.0.1,reuseaddr,fork \
        SYSTEM:"f=$STUBS_OUT/printers/$queue/job-\$(date +%s%N); cat > \$f.part && mv \$f.part \$f" & pids+=($!)
    lpadmin -p "$queue" -E -v "socket://127.0.0.1:$port" -m drv:///sample.drv/generic.ppd
    port=$((port + 1))
done
lpadmin -d Receipt80
cancel -a -x 2>/dev/null || true  # jobs left over from an earlier run

# The spooler's raw API, over CUPS.
gcc -shared -fPIC -o "$STUBS_OUT/lib/libwinspool.Drv.so" "$stubs/winspool.c" -l:libcups.so.2

# The scale: a pseudo-terminal whose other end answers each "W" with weight.txt.
[ -f "$STUBS_OUT/weight.txt" ] || echo "ST,GS,+0001.250kg" > "$STUBS_OUT/weight.txt"
gcc -shared -fPIC -o "$STUBS_OUT/lib/modemlines.so" "$stubs/modemlines.c" -ldl
socat PTY,link="$STUBS_OUT/ttyScale",raw,echo=0 EXEC:"$stubs/scale.sh" & pids+=($!)
for _ in $(seq 50); do [ -e "$STUBS_OUT/ttyScale" ] && break; sleep 0.2; done

# The vendor's update server, trusted through a copy of the CA bundle.
host=updates.vendor-updates.example
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$STUBS_OUT/update.key" -out "$STUBS_OUT/update.crt" 2>/dev/null
cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$STUBS_OUT/update.crt" > "$STUBS_OUT/ca-bundle.crt"
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
head -c 1500000 /dev/urandom > "$STUBS_OUT/updates/hardware-service/galveBexSetup-1.1.0.exe"
installer="https://$host/hardware-service/galveBexSetup-1.1.0.exe"
sha=$(sha256sum "$STUBS_OUT/updates/hardware-service/galveBexSetup-1.1.0.exe" | cut -d' ' -f1)
cat > "$STUBS_OUT/updates/hardware-service/latest.json" <<JSON
{ "version": "1.1.0", "x64": "$installer", "x86": "$installer", "x64Sha256": "$sha", "x86Sha256": "$sha",
  "notes": "Stand-in release." }
JSON
cd "$STUBS_OUT/updates"
openssl s_server -quiet -WWW -accept 443 -cert "$STUBS_OUT/update.crt" -key "$STUBS_OUT/update.key" & pids+=($!)
cd - >/dev/null

export SSL_CERT_FILE="$STUBS_OUT/ca-bundle.crt"
export PATH="$stubs/bin:$PATH"
export LD_LIBRARY_PATH="$STUBS_OUT/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
LD_PRELOAD="$STUBS_OUT/lib/modemlines.so" "$@"
