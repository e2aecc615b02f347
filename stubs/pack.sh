#!/usr/bin/env bash
# Packs the stand-in payload and builds the installer with it embedded, all into out/:
#   out/payload/       GarneZo.exe and GarneZoService.exe (the stand-in app of stubs/GarneZoApp),
#                      Uninstall.exe (this installer, built plain) and GarneZo.ico (the placeholder)
#   out/payload.zip    those four files
#   out/GarneZoSetup.exe, out/Uninstall.exe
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
