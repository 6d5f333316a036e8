#!/usr/bin/env bash
# Starts the UserManagement API and sign-in stand-ins, then the app at http://localhost:5000; stops the stand-ins when the app stops.
set -euo pipefail
cd "$(dirname "$0")"
npm ci --prefix stubs/user-management-api --no-audit --no-fund
node stubs/user-management-api/server.js &
api=$!
node stubs/user-management-api/signin.js &
signin=$!
trap 'kill $api $signin' EXIT
dotnet run --project src/UserManagementStaticApp
