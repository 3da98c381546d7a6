#!/usr/bin/env bash
# The start: builds everything, then runs the weather feed stand-in in the background and the
# host stand-in in front; the feed stops when the host exits. Settings live under ./.run.
set -e
cd "$(dirname "$0")/../.."
port=${FEED_PORT:-8181}
dotnet build -v quiet -nologo
export MONO_IOMAP=all localAppData="$PWD/.run" http_proxy="http://127.0.0.1:$port"
mono stubs/WeatherFeed/bin/Debug/net48/WeatherFeed.exe "$port" &
feed=$!
trap 'kill $feed' EXIT
sleep 1
mono stubs/Host/bin/Debug/net48/Host.exe
