#!/usr/bin/env bash
# Stand-in for the smart-card device: a SoftHSM2 token (a real PKCS#11 module) holding the
# trust-services stand-in's signing key and certificate, made findable where the code looks for
# drivers (Pkcs11Probe / TokenDiscoveryService search the known Windows driver paths only).
#
#   stubs/token/setup.sh [KEY_PEM CERT_PEM]   (default: the stand-in PKI's signer.key / signer.crt)
#
# Writes $ZALVIREL_TOKEN_HOME (default ~/.zalvirel-softhsm): softhsm2.conf, the token folder, a
# working directory "workdir" holding a link named C:\Windows\System32\akisp11.dll to the module,
# and env.sh with SOFTHSM2_CONF and LD_LIBRARY_PATH for the program that uses the token.
set -euo pipefail

home=${ZALVIREL_TOKEN_HOME:-$HOME/.zalvirel-softhsm}
label=${ZALVIREL_TOKEN_LABEL:-ZalviRel Test}
pin=${ZALVIREL_TOKEN_PIN:-123456}
so_pin=12345678
pki=${ZALVIREL_STUB_PKI:-$HOME/.zalvirel-stub-pki}
key=${1:-$pki/signer.key}
cert=${2:-$pki/signer.crt}

module=$(dpkg -L libsofthsm2 | awk '/\/libsofthsm2\.so$/ {m = $0} END {print m}')

# Pkcs11Interop loads "libdl", which Debian 12 has only as libdl.so.2.
libdl=$(ldconfig -p | awk '/libdl\.so\.2 / && !l {l = $NF} END {print l}')
[ -e "$(dirname "$libdl")/libdl.so" ] || ln -s "$libdl" "$(dirname "$libdl")/libdl.so"

rm -rf "$home/tokens"
mkdir -p "$home/tokens" "$home/workdir"
cat > "$home/softhsm2.conf" <<CONF
directories.tokendir = $home/tokens
objectstore.backend = file
log.level = ERROR
CONF
export SOFTHSM2_CONF=$home/softhsm2.conf

softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "$so_pin" >/dev/null
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
openssl pkcs8 -topk8 -nocrypt -in "$key" -out "$tmp/key.p8"
openssl x509 -in "$cert" -outform DER -out "$tmp/cert.der"
# Key and certificate share one CKA_ID, which is how the token pairs them.
softhsm2-util --import "$tmp/key.p8" --token "$label" --label signer --id 01 --pin "$pin" >/dev/null
pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" \
    --write-object "$tmp/cert.der" --type cert --id 01 --label signer >/dev/null

ln -sfn "$module" "$home/workdir/C:\\Windows\\System32\\akisp11.dll"
cat > "$home/env.sh" <<ENV
export SOFTHSM2_CONF=$home/softhsm2.conf
export LD_LIBRARY_PATH=$home/workdir\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}
export ZALVIREL_TOKEN_WORKDIR=$home/workdir
ENV
echo "token '$label' ready; source $home/env.sh and start in $home/workdir"
