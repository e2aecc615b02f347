#!/usr/bin/env bash
# Packs the stand-in payload and builds the installer with it embedded, all into out/:
#   out/payload/       GarneZo.exe and GarneZoService.exe (the stand-in app of stubs/GarneZoApp),
#                      Uninstall.exe (this installer, built plain) and GarneZo.ico (the placeholder)
#   out/payload.zip    those four files
#   out/GarneZoSetup.exe, out/Uninstall.exe
#   out/web/GarneZoSetup.exe, the web installer, with its release file out/web/release.txt
set -euo pipefail
cd "$(dirname "$0")/.."
rm -rf out
mkdir -p out/payload
dotnet build stubs/GarneZoApp -c Release -o out/app -v q -nologo
dotnet build src -c Release --no-incremental -o out/plain -v q -nologo
cp out/app/GarneZo.exe out/payload/GarneZo.exe
cp out/app/GarneZo.exe out/payload/GarneZoService.exe
cp out/plain/GarneZoSetup.exe out/payload/Uninstall.exe
cp src/GarneZo.ico out/payload/GarneZo.ico
python3 -m zipfile -c out/payload.zip out/payload/*
dotnet build src -c Release --no-incremental -p:Payload="$PWD/out/payload.zip" -o out/setup -v q -nologo
cp out/setup/GarneZoSetup.exe out/GarneZoSetup.exe
cp out/plain/GarneZoSetup.exe out/Uninstall.exe

# The web installer embeds only the release file (URL, byte size, SHA-256); stubs/clips_server.py
# serves the payload from out/downloads.
mkdir -p out/downloads out/web
cp out/payload.zip out/downloads/GarneZo.zip
printf '%s\n%s\n%s\n' https://clips.example/downloads/GarneZo.zip "$(stat -c %s out/payload.zip)" \
    "$(sha256sum out/payload.zip | cut -d ' ' -f 1)" > out/web/release.txt
dotnet build src -c Release --no-incremental -p:Release="$PWD/out/web/release.txt" -o out/webbuild -v q -nologo
cp out/webbuild/GarneZoSetup.exe out/web/GarneZoSetup.exe
