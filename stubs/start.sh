#!/usr/bin/env bash
# Builds the updater and the Topic Bot stand-in, serves the update-server stand-in (stubs/server)
# on 127.0.0.1 and starts build/Updater.exe with TOPICBOT_PAGE pointing at it.
set -e
cd "$(dirname "$0")/.."
dotnet build src -o build
dotnet build stubs/TopicBot -o stubs/server/downloads/Topicbot
python3 -m http.server 8765 --bind 127.0.0.1 --directory stubs/server &
trap "kill $!" EXIT
sleep 1
TOPICBOT_PAGE=http://127.0.0.1:8765/ mono build/Updater.exe
