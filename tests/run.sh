#!/usr/bin/env bash
# The README's test command: builds everything, starts the stand-in service in the background,
# runs the tests under Mono and stops the service. The tests reset the program's registry key, so
# they get a HOME of their own (Mono keeps the registry under $HOME/.mono/registry).
set -eu
cd "$(dirname "$0")/.."
dotnet build PDFCompressorCSCL.slnx
dotnet stubs/PdfCompressorService/bin/Debug/net10.0/PdfCompressorService.dll --Logging:LogLevel:Default=Warning --Logging:LogLevel:SoapCore=None &
service=$!
home=$(mktemp -d)
trap 'kill $service; rm -rf "$home"' EXIT
for i in $(seq 1 60); do
    curl -sk -o /dev/null https://localhost:8007/ && break
    sleep 1
done
HOME=$home dotnet test --no-build tests/PDFCompressorCSCL.Tests
