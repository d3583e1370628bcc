#!/usr/bin/env bash
# Stand-in environment for tests and the example: replaces the real eSocial web services (ESocialWsStub, HTTPS on
# 127.0.0.1:443 under the eSocial host names) and SQL Server (SqlServerStub). Idempotent; run as root:
#   bash stubs/setup.sh          (from anywhere)
# Creates a self-signed server certificate under stubs/.run/, trusts it system-wide, maps the eSocial host names
# to 127.0.0.1 in /etc/hosts, builds both stand-ins and (re)starts them in the background (pids/logs in stubs/.run/).
# Environment: SQLSTUB_PORT (default 14330), ESOCIAL_STUB_PORT (default 443), ESOCIAL_STUB_VERSAO_MIN_ASSINADOR,
# ESOCIAL_STUB_VERSAO_MIN_MSG (passed through to the stub), STUB_WAIT_SECONDS (default 60).
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$STUBS/.run"
HOSTS=(webservices.producaorestrita.esocial.gov.br webservices.envio.esocial.gov.br webservices.consulta.esocial.gov.br)
WS_PORT="${ESOCIAL_STUB_PORT:-443}"
SQL_PORT="${SQLSTUB_PORT:-14330}"
WAIT="${STUB_WAIT_SECONDS:-60}"
PFX_PASSWORD="esocial-stub"
TRUSTED_CRT=/usr/local/share/ca-certificates/esocial-ws-stub.crt
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

log() { echo "[stubs/setup] $*"; }
mkdir -p "$RUN" "$RUN/sqldata"

# --- tools -------------------------------------------------------------------------------------------------------
missing=()
command -v openssl >/dev/null || missing+=(openssl)
command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
if [ ${#missing[@]} -gt 0 ]; then
  log "installing ${missing[*]}"
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# --- server certificate ------------------------------------------------------------------------------------------
SAN="DNS:localhost,IP:127.0.0.1$(printf ',DNS:%s' "${HOSTS[@]}")"
if [ ! -s "$RUN/server.pfx" ]; then
  log "generating self-signed server certificate in $RUN"
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 825 -subj "/CN=localhost/O=eSocial stand-in" \
    -keyout "$RUN/server.key" -out "$RUN/server.crt" \
    -addext "subjectAltName=$SAN" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  openssl pkcs12 -export -in "$RUN/server.crt" -inkey "$RUN/server.key" -out "$RUN/server.pfx" \
    -name esocial-ws-stub -passout "pass:$PFX_PASSWORD"
fi
if ! cmp -s "$RUN/server.crt" "$TRUSTED_CRT"; then
  log "trusting the server certificate ($TRUSTED_CRT)"
  cp "$RUN/server.crt" "$TRUSTED_CRT"
  update-ca-certificates --fresh >/dev/null 2>&1 || update-ca-certificates >/dev/null
fi

# --- host names --------------------------------------------------------------------------------------------------
for h in "${HOSTS[@]}"; do
  if ! awk -v h="$h" '$1 == "127.0.0.1" { for (i = 2; i <= NF && $i !~ /^#/; i++) if ($i == h) found = 1 } END { exit !found }' /etc/hosts; then
    log "mapping $h to 127.0.0.1 in /etc/hosts"
    echo "127.0.0.1 $h" >> /etc/hosts
  fi
done

# --- build, stop previous instances, start -----------------------------------------------------------------------
target_path() { dotnet msbuild "$1" -nologo -getProperty:TargetPath -p:Configuration=Release; }
stop_previous() { # $1 = name; kills the pid this script recorded
  local pidfile="$RUN/$1.pid" pid
  [ -f "$pidfile" ] || return 0
  pid="$(cat "$pidfile")"
  if kill -0 "$pid" 2>/dev/null; then
    log "stopping previous $1 (pid $pid)"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
  fi
  rm -f "$pidfile"
}
start() { # $1 = name, $2 = project, rest = arguments
  local name="$1" proj="$2" dll; shift 2
  stop_previous "$name"
  log "building $name"
  dotnet build "$proj" -c Release -nologo -v q -clp:ErrorsOnly >"$RUN/$name.build.log" 2>&1 ||
    { cat "$RUN/$name.build.log"; log "build of $name failed"; exit 1; }
  dll="$(target_path "$proj")"
  setsid nohup dotnet "$dll" "$@" >"$RUN/$name.log" 2>&1 < /dev/null &
  echo $! > "$RUN/$name.pid"
  log "started $name (pid $!, log $RUN/$name.log)"
}
wait_port() { # $1 = name, $2 = port
  local pid; pid="$(cat "$RUN/$1.pid")"
  for _ in $(seq 1 $((WAIT * 4))); do
    kill -0 "$pid" 2>/dev/null || break
    if (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null; then
      sleep 1 # the port may belong to a stray older instance: ours must still be alive (a failed bind exits)
      kill -0 "$pid" 2>/dev/null || break
      log "$1 is listening on 127.0.0.1:$2"; return 0
    fi
    sleep 0.25
  done
  log "$1 did not open 127.0.0.1:$2 within ${WAIT}s; its log:"; cat "$RUN/$1.log" >&2 || true
  exit 1
}

start ESocialWsStub "$STUBS/ESocialWsStub/ESocialWsStub.csproj" \
  --pfx "$RUN/server.pfx" --pfx-password "$PFX_PASSWORD" --port "$WS_PORT"
stop_previous SqlServerStub
rm -rf "$RUN/sqldata" && mkdir -p "$RUN/sqldata" # every start begins with empty databases
start SqlServerStub "$STUBS/SqlServerStub/SqlServerStub.csproj" "$SQL_PORT" "$RUN/sqldata"

wait_port ESocialWsStub "$WS_PORT"
wait_port SqlServerStub "$SQL_PORT"
log "ready: eSocial stand-in https://127.0.0.1:$WS_PORT (hosts: ${HOSTS[*]}), SQL stand-in 127.0.0.1:$SQL_PORT"
