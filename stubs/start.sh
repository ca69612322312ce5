#!/usr/bin/env bash
# Starts the stand-ins (run as root): builds the helper stand-in, makes a certificate for
# tvsetup.example that the system and Mono trust, maps that name to 127.0.0.1 and (re)starts the
# download site stand-in on 127.0.0.1:443. Starting it again stops the running site first.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$here/out
mkdir -p "$out/www"
dotnet build "$here/helper/CaltatecSamsung.csproj" -c Release -nologo -v q -o "$out/helper" >/dev/null
cp "$out/helper/CaltatecSamsung.exe" "$out/www/"

# A CA of our own signs the site's certificate; only the CA goes into the trust stores.
if [ ! -f "$out/site.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Caltatec stub CA" \
        -keyout "$out/ca.key" -out "$out/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=tvsetup.example" \
        -keyout "$out/site.key" -out "$out/site.csr" 2>/dev/null
    printf 'subjectAltName=DNS:tvsetup.example\nbasicConstraints=CA:FALSE\n' > "$out/site.ext"
    openssl x509 -req -in "$out/site.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial \
        -days 3650 -extfile "$out/site.ext" -out "$out/site.crt" 2>/dev/null
fi
if ! cmp -s "$out/ca.crt" /usr/local/share/ca-certificates/caltatec-stub.crt; then
    cp "$out/ca.crt" /usr/local/share/ca-certificates/caltatec-stub.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q "tvsetup.example" /etc/hosts || echo "127.0.0.1 tvsetup.example" >> /etc/hosts

# Stops a site started before, from this checkout or another, which holds the port.
if pkill -f "site.py .*/www " ; then sleep 1; fi
nohup python3 "$here/site.py" "$out/www" "$out/site.crt" "$out/site.key" > "$out/site.log" 2>&1 &
for i in $(seq 50); do
    grep -q serving "$out/site.log" && exit 0
    sleep 0.2
done
cat "$out/site.log"; exit 1
