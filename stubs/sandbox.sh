#!/usr/bin/env bash
# Network sandbox for whole-program runs of PrilaVia. Stands in for the outside network: the program's
# fixed servers (version API, dorsandesk.ir and its download host, the relay-config API, the id and relay
# servers at 203.0.113.x) are answered by stubs/servers.py inside a private network and mount namespace,
# so no run sends traffic to any of them.
#
#   stubs/sandbox.sh [--offer VERSION] [--releases DIR] [--force] [--] [program arguments...]
#
#   --offer VERSION  offer only this app version (default: the newest per arch in the release folder)
#   --releases DIR   folder of release files (dorsandesk-<v>-x86_64.msi, -x86.msi, -x86_64-server.msi,
#                    prilavia-<v>.exe). Without one, or with none for the offered version, placeholder
#                    packages are made in a temp folder (unsigned, so the program must refuse to install them).
#   --force          the version API answers is_force=true
# Everything else goes to the program, e.g. `stubs/sandbox.sh --run` runs a full pass under Xvfb.
# Needs root (unshare), openssl, python3, mono (cert-sync), xvfb-run. Each run gets a folder
# /tmp/prilavia-sandbox.XXXXXX with the private HOME (run log and report), the CA, the hosts file and the
# stand-ins' log; it is kept after the run. Testing aid: SANDBOX_CMD='...' runs that shell command in the
# sandbox instead of the window.
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
EXE="$ROOT/src/bin/Debug/net48/PrilaVia.exe"
NET=203.0.113
# Host name -> address inside the range. Site: MilelixServers.SiteAddress; relay-config API: one of
# MilelixServers.ApiFronts; id-server names: the IdServers addresses on their ports.
HOSTS=(
  "$NET.10 dorsandesk.ir" "$NET.10 dorsandesk.example" "$NET.20 cdn.dorsandesk.ir"
  "$NET.21 api.desk-vendor.example" "$NET.65 api.relay-service.example"
  "$NET.73 rs-th-01.relay-service.example" "$NET.41 rs-th-02.relay-service.example"
  "$NET.33 rs-th-03.relay-service.example" "$NET.49 rs-th-04.relay-service.example"
  "$NET.57 rs-th-05.relay-service.example" "$NET.49 rs-th-06.relay-service.example"
  "$NET.49 rs-th-07.relay-service.example"
)

if [ -z "${PRILAVIA_SANDBOX_DIR:-}" ]; then
  # ---------------- outside: prepare, then re-enter this script in new namespaces ----------------
  OFFER="" RELEASES="" FORCE="" ARGS=()
  while [ $# -gt 0 ]; do
    case "$1" in
      --offer) OFFER="$2"; shift 2 ;;
      --offer=*) OFFER="${1#*=}"; shift ;;
      --releases) RELEASES="$2"; shift 2 ;;
      --releases=*) RELEASES="${1#*=}"; shift ;;
      --force) FORCE=1; shift ;;
      -h|--help) sed -n '2,20p' "$0" | sed 's/^# \{0,1\}//'; exit 0 ;;
      --) shift; ARGS+=("$@"); break ;;
      *) ARGS+=("$1"); shift ;;
    esac
  done
  [ "$(id -u)" = 0 ] || { echo "sandbox.sh: needs root (unshare --net --mount)" >&2; exit 1; }
  for tool in unshare ip openssl python3 mono cert-sync xvfb-run; do
    command -v "$tool" >/dev/null || { echo "sandbox.sh: $tool not found" >&2; exit 1; }
  done
  if [ -z "${SANDBOX_CMD:-}" ] && [ ! -f "$EXE" ]; then
    echo "sandbox.sh: $EXE missing; building it first (outside the sandbox)"
    dotnet build "$ROOT/src/PrilaVia.csproj" -c Debug -nologo -v q
  fi
  W="$(mktemp -d /tmp/prilavia-sandbox.XXXXXX)"
  mkdir -p "$W/tls" "$W/home/Desktop"

  # Release folder; placeholders when it has no package of the offered (or any) version.
  pattern="dorsandesk-${OFFER:-*}-*.msi"
  if [ -z "$RELEASES" ] || ! compgen -G "$RELEASES/$pattern" >/dev/null; then
    [ -n "$RELEASES" ] && echo "sandbox.sh: no $pattern in $RELEASES"
    RELEASES="$W/releases"; mkdir -p "$RELEASES"
    for arch in x86_64 x86 x86_64-server; do
      printf 'PrilaVia sandbox placeholder, not an installer\n' > "$RELEASES/dorsandesk-${OFFER:-1.0.0}-$arch.msi"
    done
    echo "sandbox.sh: made placeholder release files (not real installers) in $RELEASES"
  fi
  RELEASES="$(cd "$RELEASES" && pwd)"

  # An --update-endpoint=https://HOST/... on the command line gets its host mapped and certified too.
  EXTRA=""
  for a in "${ARGS[@]+"${ARGS[@]}"}"; do
    case "$a" in --update-endpoint=*)
      h="${a#*://}"; h="${h%%/*}"; h="${h%%:*}"; h="$(echo "$h" | tr 'A-Z' 'a-z')"
      case "$h" in ""|$NET.*|api.desk-vendor.example) ;; *) EXTRA="$h"; HOSTS+=("$NET.22 $h") ;; esac ;;
    esac
  done

  # Hosts file and a throw-away CA with one server certificate for every https name.
  { echo "127.0.0.1 localhost $(hostname)"; echo "::1 localhost"; printf '%s\n' "${HOSTS[@]}"; } > "$W/hosts"
  SAN="DNS:dorsandesk.ir,DNS:cdn.dorsandesk.ir,DNS:api.desk-vendor.example,DNS:api.relay-service.example,DNS:dorsandesk.example"
  [ -n "$EXTRA" ] && SAN="$SAN,DNS:$EXTRA"
  for ip in 10 20 21 22 33 65 73 213; do SAN="$SAN,IP:$NET.$ip"; done
  (
    cd "$W/tls"
    openssl req -x509 -newkey rsa:2048 -nodes -days 7 -sha256 -keyout ca.key -out ca.pem \
      -subj "/CN=PrilaVia sandbox throw-away CA" \
      -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=dorsandesk.ir" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
      "$SAN" > server.ext
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 7 -sha256 \
      -extfile server.ext -out server.pem 2>/dev/null
    cat server.pem ca.pem > chain.pem
    rm -f ca.key server.csr
  )
  # Trusted for Mono only in the private HOME.
  HOME="$W/home" XDG_CONFIG_HOME="$W/home/.config" cert-sync --quiet --user "$W/tls/ca.pem" >/dev/null

  export PRILAVIA_SANDBOX_DIR="$W" PRILAVIA_SANDBOX_RELEASES="$RELEASES" \
         PRILAVIA_SANDBOX_OFFER="$OFFER" PRILAVIA_SANDBOX_FORCE="$FORCE" PRILAVIA_SANDBOX_EXTRA="$EXTRA"
  set +e
  unshare --net --mount --propagation private -- "$0" "${ARGS[@]+"${ARGS[@]}"}"
  rc=$?
  set -e
  echo "sandbox.sh: finished (exit $rc). Sandbox folder: $W"
  echo "  run log and report:  $W/home/.local/share/Milelix/Unified/Reports"
  echo "  report on desktop:   $W/home/Desktop"
  echo "  stand-in servers log: $W/servers.log"
  exit $rc
fi

# ---------------- inside the new network and mount namespace ----------------
W="$PRILAVIA_SANDBOX_DIR"
ip link set lo up
ip route add local "$NET.0/24" dev lo
mount --bind "$W/hosts" /etc/hosts
unset http_proxy https_proxy HTTP_PROXY HTTPS_PROXY all_proxy ALL_PROXY no_proxy NO_PROXY
export HOME="$W/home" XDG_CONFIG_HOME="$W/home/.config" XDG_DATA_HOME="$W/home/.local/share" MONO_IOMAP=all

SRV=(python3 "$ROOT/stubs/servers.py" --releases "$PRILAVIA_SANDBOX_RELEASES"
     --cert "$W/tls/chain.pem" --key "$W/tls/server.key")
[ -n "$PRILAVIA_SANDBOX_OFFER" ] && SRV+=(--version "$PRILAVIA_SANDBOX_OFFER")
[ -n "$PRILAVIA_SANDBOX_FORCE" ] && SRV+=(--force)
[ -n "$PRILAVIA_SANDBOX_EXTRA" ] && SRV+=(--api-host api.desk-vendor.example --api-host "$PRILAVIA_SANDBOX_EXTRA")
"${SRV[@]}" > "$W/servers.log" 2>&1 &
SERVERS=$!
trap 'rc=$?; kill "$SERVERS" 2>/dev/null; wait "$SERVERS" 2>/dev/null || true; exit $rc' EXIT
for _ in $(seq 100); do
  grep -q ' ready: ' "$W/servers.log" 2>/dev/null && break
  kill -0 "$SERVERS" 2>/dev/null || { echo "sandbox.sh: servers.py failed:" >&2; cat "$W/servers.log" >&2; exit 1; }
  sleep 0.1
done
grep -q ' ready: ' "$W/servers.log" || { echo "sandbox.sh: servers.py not ready" >&2; exit 1; }
grep ' releases ' "$W/servers.log" | sed 's/^[0-9:]* /sandbox.sh: offering /'

cd "$ROOT"
if [ -n "${SANDBOX_CMD:-}" ]; then
  bash -c "$SANDBOX_CMD"
else
  xvfb-run -a mono "$EXE" "$@"
fi
