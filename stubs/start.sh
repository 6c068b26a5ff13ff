#!/usr/bin/env bash
# Starts the app on http://127.0.0.1:5080 with its stand-ins: the IO-Link master stand-in behind a
# pseudo-terminal (socat), the IODDfinder portal stand-in on 127.0.0.1:5090, and the Edge stand-in
# for PDF printing. Ctrl-C stops them all.
#   stubs/start.sh [g06|legacy]
# IQTOOLPRO_PORT, IQTOOLPRO_FINDER_PORT and IQTOOLPRO_RUN (a work folder) change the defaults;
# IQTOOLPRO_NO_BUILD=1 skips the build.
# Keys are made anew at each start and handed to both sides; none is written in the code.
set -euo pipefail
cd "$(dirname "$0")/.."
protocol=${1:-g06}
run=${IQTOOLPRO_RUN:-/tmp/iqtoolpro-run}
app_port=${IQTOOLPRO_PORT:-5080}
finder_port=${IQTOOLPRO_FINDER_PORT:-5090}
device=stubs/MasterStandIn/Fictronic-FXDS300-20250115-IODD1.1.xml
mkdir -p "$run/portal" "$run/library/888/66051" "$run/share/Microsoft/Edge/Application"

[ -n "${IQTOOLPRO_NO_BUILD:-}" ] || dotnet build iqToolPro.slnx -nologo -v q
master_key=$(openssl rand -hex 32)
finder_key=$(openssl rand -hex 16)
# The portal serves the stand-in device's IODD as a zip; the library folder holds it too.
python3 -m zipfile -c "$run/portal/device.zip" "$device"
cp "$device" "$run/library/888/66051/"
# EdgePdfPrinter looks for Edge under $XDG_DATA_HOME/Microsoft/Edge/Application on Linux.
ln -sf "$PWD/stubs/edge/msedge.exe" "$run/share/Microsoft/Edge/Application/msedge.exe"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
socat "pty,link=$run/master,raw,echo=0" \
  EXEC:"dotnet stubs/MasterStandIn/bin/Debug/net10.0/MasterStandIn.dll --protocol $protocol --key $master_key" &
dotnet stubs/IoddFinderStandIn/bin/Debug/net10.0/IoddFinderStandIn.dll \
  --folder "$run/portal" --key "$finder_key" --urls http://127.0.0.1:$finder_port &
XDG_DATA_HOME="$run/share" dotnet run --no-build --project iqToolPro -- \
  --urls http://127.0.0.1:$app_port --Master:G06Key="$master_key" --Serial:ExtraPorts:0="$run/master" \
  --Iodd:FinderBaseUrl=http://127.0.0.1:$finder_port --Iodd:FinderKey="$finder_key" \
  --Iodd:CacheFolder="$run/cache" --Iodd:LibraryRoot="$run/library"
