#!/bin/sh
# Stand-in for Windows: writes the .NET Framework 4.8 "Release" value (528040) that Windows holds
# under HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full into Mono's registry, where the
# installer's .NET check reads it. Mono keeps HKLM in /etc/mono/registry, or under
# $MONO_REGISTRY_PATH when that is set.
set -e
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
mkdir -p "$key"
printf '<values><value name="Release" type="int">528040</value></values>\n' > "$key/values.xml"
