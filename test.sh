#!/usr/bin/env bash
# Installs what is missing (Debian), builds the program, makes the token certificate in a
# certificate store of its own, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
missing=""
for package in mono-complete wkhtmltopdf xvfb xauth poppler-utils fonts-dejavu-core; do
  dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  $sudo apt-get update -q
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
export XDG_CONFIG_HOME="$(mktemp -d)"
echo "Token certificate: $(stubs/make-token-cert.sh)"
xvfb-run -a dotnet test tests/WpfDscListnerApp.Tests
