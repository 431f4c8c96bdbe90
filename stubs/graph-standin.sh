#!/usr/bin/env bash
# Starts and stops the stand-in for Microsoft Graph and the Microsoft sign-in service
# (stubs/GraphServer) on 127.0.0.1:443, for tests on this machine only.
#   eval "$(stubs/graph-standin.sh start stubs/graph-mailbox.json)"   # prints the exports a run needs
#   stubs/graph-standin.sh stop
# start: points graph.microsoft.com and login.microsoftonline.com at 127.0.0.1 in /etc/hosts,
# makes a self-signed certificate for both names, builds and starts the server in the background
# and waits until it answers. Stdout carries only the export lines: SSL_CERT_FILE (system CAs plus
# this certificate; .NET's HttpClient, MSAL and curl on Linux trust it), PATH (stubs/bin first, for
# the xdg-open browser stand-in) and GRAPH_STANDIN_DIR (certificate, pid file, logs).
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
dir="${GRAPH_STANDIN_DIR:-/tmp/graph-standin}"
pidfile="$dir/server.pid"
hosts=(graph.microsoft.com login.microsoftonline.com)

stop() {
  if [[ -f "$pidfile" ]]; then
    pid="$(cat "$pidfile")"
    if kill "$pid" 2>/dev/null; then
      for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$pidfile"
  fi
}

case "${1:-}" in
  start)
    data="$(realpath "${2:?usage: $0 start <mailbox.json>}")"
    mkdir -p "$dir"
    stop
    [[ -z "$(tail -c1 /etc/hosts)" ]] || echo >>/etc/hosts
    for h in "${hosts[@]}"; do
      grep -Eq "^127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$h([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h" >>/etc/hosts
    done
    if [[ ! -s "$dir/cert.pem" ]]; then
      openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$dir/key.pem" -out "$dir/cert.pem" \
        -subj "/CN=graph.microsoft.com" -addext "subjectAltName=DNS:graph.microsoft.com,DNS:login.microsoftonline.com" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    fi
    { cat /etc/ssl/certs/ca-certificates.crt 2>/dev/null || true; cat "$dir/cert.pem"; } >"$dir/ca-bundle.pem"
    dotnet build "$root/stubs/GraphServer/GraphServer.csproj" -c Release -nologo -v q >"$dir/build.log" 2>&1 \
      || { cat "$dir/build.log" >&2; exit 1; }
    nohup dotnet "$root/stubs/GraphServer/bin/Release/net10.0/GraphServer.dll" "$data" "$dir/cert.pem" "$dir/key.pem" \
      >"$dir/server.log" 2>&1 </dev/null &
    echo $! >"$pidfile"
    for _ in $(seq 150); do
      if curl -s -o /dev/null --cacert "$dir/cert.pem" https://login.microsoftonline.com/common/discovery/instance; then
        echo "export SSL_CERT_FILE='$dir/ca-bundle.pem'"
        echo "export PATH='$root/stubs/bin':\"\$PATH\""
        echo "export GRAPH_STANDIN_DIR='$dir'"
        echo "graph stand-in: pid $(cat "$pidfile"), log $dir/server.log" >&2
        exit 0
      fi
      kill -0 "$(cat "$pidfile")" 2>/dev/null || break
      sleep 0.2
    done
    echo "graph stand-in did not start:" >&2; cat "$dir/server.log" >&2; stop; exit 1 ;;
  stop) stop ;;
  *) echo "usage: $0 start <mailbox.json> | stop" >&2; exit 2 ;;
esac
