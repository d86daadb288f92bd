#!/usr/bin/env bash
# Stand-in setup: makes the trust-services stand-in's test PKI once (in $ZALVIREL_STUB_PKI, default
# $HOME/.zalvirel-stub-pki) and adds its root CA to this machine's trust store (Debian), once.
set -euo pipefail
cd "$(dirname "$0")/../.."

if ! command -v update-ca-certificates >/dev/null; then
    apt-get update && apt-get install -y ca-certificates
fi

dotnet run --project stubs/TrustServices -- --init
root="${ZALVIREL_STUB_PKI:-$HOME/.zalvirel-stub-pki}/root.crt"
target=/usr/local/share/ca-certificates/zalvirel-stand-in-root.crt
if ! cmp -s "$root" "$target"; then
    cp "$root" "$target"
    update-ca-certificates
fi
