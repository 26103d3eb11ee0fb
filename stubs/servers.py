#!/usr/bin/env python3
"""Stand-in servers for PrilaVia's network sandbox (stubs/sandbox.sh). Python 3 standard library only.

Stands in for the servers the program names in its code, none of which may be reached from here:
  - the version API (UnifiedUpdate.Endpoint, default https://api.desk-vendor.example/api/version);
  - the site https://dorsandesk.ir (MilelixDownloadPolicy.Host) and its /download/... links, including the
    two MilelixDownloadPolicy.CdnProbeLinks, which redirect to the download host cdn.dorsandesk.ir;
  - the download host, serving the files of a release folder under /storage/uploads/;
  - the relay-config API (MilelixServers.ApiDefault + /api/relay-config, POST {});
  - the id (rendezvous) and relay servers (MilelixServers.IdServers, IdNames, Relays, the legacy lists),
    answering the reply probe of src/MilelixReplyProbe.cs (MilelixReplyProbe / NativeReplyProbe).
Everything answered comes from the release folder, the version and flags given on the command line, the
lists in src/MilelixServers.cs and the real clock. Meant to run inside the sandbox, where 203.0.113.0/24 is local
on lo and the host names map there. What it serves (one https server, dispatched by Host):
  version API host, any path (and /api/version on any host): GET query or POST JSON {version, os, os_version,
    arch: x86_64|x86} -> {version, url: https://<site>/download/dorsandesk-windows-<arch>.msi, is_force,
    server_time: "YYYY-MM-DDTHH:MM:SSZ", server_time_unix}; 404 when the folder has no package for the arch.
  site /download/<link>: 302 to https://<cdn>/storage/uploads/<newest file of that kind>, for the links
    dorsandesk-windows-{x86_64,x64,x86,x86_64-server}.msi and prilavia-windows.exe, and for any file name
    in the folder; 404 when there is none.
  cdn /storage/uploads/<file>: the file, with Content-Length and Last-Modified (GET and HEAD).
  relay-config API host, POST /api/relay-config: [{"id": "public"|"pro", "rendezvous_servers": [...],
    "relay_servers": [...]}].
  id server on every port family x of MilelixServers.AdminPorts: TCP x115/x116 send a Frame'd field-25
    KeyExchange on accept, answer field 20 (TestNatRequest) with field 21 and field 15 with field 16;
    UDP x116 answers each field-15 RegisterPk datagram with a field-16 datagram; TCP x117-x119 accept only.
"""
import argparse, datetime, email.utils, json, os, re, shutil, socket, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))

# Release files: app packages per edition, and the tool's own release.
APP = re.compile(r'\Adorsandesk-(\d+(?:\.\d+){1,3})-(x86_64-server|x86_64|x86)\.msi\Z')
TOOL = re.compile(r'\Aprilavia-(\d+(?:\.\d+){1,3})\.exe\Z')
# The site's fixed download links (UnifiedSiteUpdate.Link, CdnProbeLinks, the tool's link) -> kind of file.
LINKS = {
    'dorsandesk-windows-x86_64.msi': 'x86_64', 'dorsandesk-windows-x64.msi': 'x86_64',
    'dorsandesk-windows-x86.msi': 'x86', 'dorsandesk-windows-x86_64-server.msi': 'x86_64-server',
    'prilavia-windows.exe': 'tool',
}
SITE_LINK = {'x86_64': 'dorsandesk-windows-x86_64.msi', 'x86': 'dorsandesk-windows-x86.msi',
             'x86_64-server': 'dorsandesk-windows-x86_64-server.msi'}

# Top-level fields of the app's rendezvous message used by the reply probe.
F_REGISTER_PK, F_REGISTER_PK_RESPONSE, F_TEST_NAT_REQUEST, F_TEST_NAT_RESPONSE, F_KEY_EXCHANGE = 15, 16, 20, 21, 25
# Port families of MilelixServers.AdminPorts: x115 NAT test, x116 id (TCP+UDP), x117 relay, x118/x119 web.
FAMILIES = (11, 12, 21, 22, 23, 31, 32, 41)


def vkey(version):
    return tuple(int(p) for p in version.split('.'))


class Releases:
    """The release folder, read afresh on each request so files dropped in while running are offered."""

    def __init__(self, folder, version):
        self.folder, self.version = os.path.abspath(folder), version

    def files(self):
        try:
            return sorted(n for n in os.listdir(self.folder) if os.path.isfile(os.path.join(self.folder, n)))
        except OSError:
            return []

    def newest(self, kind):
        """(version, file) of the newest release of this kind, or None. --version pins the app packages."""
        found = []
        for name in self.files():
            m = TOOL.match(name) if kind == 'tool' else APP.match(name)
            if not m or (kind != 'tool' and m.group(2) != kind):
                continue
            if kind != 'tool' and self.version and vkey(m.group(1)) != vkey(self.version):
                continue
            found.append((vkey(m.group(1)), m.group(1), name))
        return max(found)[1:] if found else None

    def path(self, name):
        name = unquote(name)
        if not name or '/' in name or '\\' in name or name.startswith('.') or name not in self.files():
            return None
        return os.path.join(self.folder, name)


def relay_lists(source):
    """The configured rendezvous and relay lists, as the relay-config API's JSON objects.

    Default: MilelixServers.PublicRendezvous/PublicRelays ("public") and ProRendezvous/ProRelays ("pro")
    read from src/MilelixServers.cs, so the stand-in and the code stay in step. A .json file is served as is."""
    text = open(source, encoding='utf-8').read()
    if source.endswith('.json'):
        return json.loads(text)

    def arr(name):
        m = re.search(r'\b' + name + r'\s*=\s*\{([^}]*)\}', text)
        if not m:
            sys.exit('servers.py: %s not found in %s' % (name, source))
        return re.findall(r'"([^"]+)"', m.group(1))
    return [{'id': 'public', 'rendezvous_servers': arr('PublicRendezvous'), 'relay_servers': arr('PublicRelays')},
            {'id': 'pro', 'rendezvous_servers': arr('ProRendezvous'), 'relay_servers': arr('ProRelays')}]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # keep-alive; also answers "Expect: 100-continue" as Mono sends it
    cfg = None  # argparse namespace, set in main

    def log_message(self, fmt, *args):
        sys.stderr.write('%s https %s %s %s\n' % (time.strftime('%H:%M:%S'), self.client_address[0],
                                                 self.headers.get('Host', '-') if self.headers else '-', fmt % args))

    def do_GET(self): self.route('GET')
    def do_POST(self): self.route('POST')
    def do_HEAD(self): self.route('HEAD')

    def send(self, status, body=b'', ctype='application/json; charset=utf-8', headers=()):
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def json(self, status, obj):
        self.send(status, json.dumps(obj).encode('utf-8'))

    def route(self, method):
        c = self.cfg
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)) if method == 'POST' else b''
        host = (self.headers.get('Host') or '').rsplit(':', 1)[0].strip('[]').lower()
        url = urlsplit(self.path)
        if host == c.site_host and url.path.startswith('/download/'):
            return self.download(url.path[len('/download/'):])
        if host == c.cdn_host and url.path.startswith('/storage/uploads/'):
            return self.file(url.path[len('/storage/uploads/'):])
        if url.path == '/api/relay-config' and host == c.relay_host:
            if method != 'POST':
                return self.json(405, {'error': 'POST only'})
            return self.json(200, c.relay_config)
        # The version API: any path on its own host (--update-endpoint= may change the path), and
        # /api/version on any other name or address that reaches this server.
        if host in c.api_hosts or url.path.rstrip('/') == '/api/version':
            return self.version(method, body, url.query)
        self.json(404, {'error': 'not served by the stand-in', 'host': host, 'path': url.path})

    def version(self, method, body, query):
        req = {k: v[-1] for k, v in parse_qs(query).items()}
        if method == 'POST' and body.strip():
            try:
                req.update(json.loads(body.decode('utf-8')))
            except (ValueError, UnicodeDecodeError, TypeError):
                return self.json(400, {'error': 'body is not JSON'})
        arch = str(req.get('arch') or 'x86_64').lower()
        arch = {'x64': 'x86_64', 'amd64': 'x86_64', 'x86_64': 'x86_64', 'x86': 'x86', 'i386': 'x86'}.get(arch)
        if arch is None:
            return self.json(400, {'error': 'unknown arch'})
        found = self.cfg.releases.newest(arch)
        if not found:
            return self.json(404, {'error': 'no %s release in the release folder' % arch})
        now = time.time()
        self.json(200, {
            'version': found[0],
            'url': 'https://%s/download/%s' % (self.cfg.site_host, SITE_LINK[arch]),
            'is_force': bool(self.cfg.force),
            'server_time': datetime.datetime.fromtimestamp(now, datetime.timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ'),
            'server_time_unix': int(now),
        })

    def download(self, name):
        kind = LINKS.get(unquote(name))
        if kind:
            found = self.cfg.releases.newest(kind)
            target = found[1] if found else None
        else:  # /download/<file> for a file that is in the release folder
            target = unquote(name) if self.cfg.releases.path(name) else None
        if not target:
            return self.json(404, {'error': 'no release file for ' + name})
        self.send(302, headers=[('Location', 'https://%s/storage/uploads/%s' % (self.cfg.cdn_host, quote(target)))],
                  ctype='text/plain')

    def file(self, name):
        path = self.cfg.releases.path(name)
        if not path:
            return self.json(404, {'error': 'no such file'})
        st = os.stat(path)
        self.send_response(200)
        self.send_header('Content-Type', 'application/x-msi' if path.endswith('.msi') else 'application/octet-stream')
        self.send_header('Content-Length', str(st.st_size))
        self.send_header('Last-Modified', email.utils.formatdate(st.st_mtime, usegmt=True))
        self.end_headers()
        if self.command != 'HEAD':
            with open(path, 'rb') as f:
                shutil.copyfileobj(f, self.wfile)


class TLSServer(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, addr, context):
        self.context = context
        super().__init__(addr, Handler)

    def get_request(self):
        sock, addr = self.socket.accept()
        # The handshake runs on first read, in the handler's thread, so one slow client blocks no other.
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


# ---- id server: the app's framing and messages, mirroring MilelixReplyProbe ----

def varint(n):
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def message(field, body):
    """A RendezvousMessage whose oneof is the length-delimited field `field`."""
    return varint(field << 3 | 2) + varint(len(body)) + body


def frame(payload):
    """MilelixReplyProbe.Frame: little-endian (length << 2 | header bytes - 1) in 1 to 4 bytes."""
    n = len(payload)
    size = 1 if n <= 0x3F else 2 if n <= 0x3FFF else 3 if n <= 0x3FFFFF else 4
    return ((n << 2) | (size - 1)).to_bytes(size, 'little') + payload


def unframe(buf):
    """Take complete frames off the front of buf (a bytearray), as MilelixReplyProbe.Unframe does."""
    frames = []
    while buf:
        unit = (buf[0] & 3) + 1
        if len(buf) < unit:
            break
        n = int.from_bytes(bytes(buf[:unit]), 'little') >> 2
        if n > 1048576:
            del buf[:]
            break
        if len(buf) < unit + n:
            break
        frames.append(bytes(buf[unit:unit + n]))
        del buf[:unit + n]
    return frames


def top_field(msg):
    """MilelixReplyProbe.TopField: number of the first key, when it is length-delimited; else 0."""
    value = shift = 0
    for i, b in enumerate(msg[:5]):
        value |= (b & 0x7F) << shift
        if not b & 0x80:
            return value >> 3 if value & 7 == 2 else 0
        shift += 7
    return 0


KEY = os.urandom(32)  # a fresh throw-away "server key" for KeyExchange {1: keys}


def answer(msg, peer_port):
    top = top_field(msg)
    if top == F_TEST_NAT_REQUEST:   # TestNatResponse {1: port = the port the request came from}
        return message(F_TEST_NAT_RESPONSE, b'\x08' + varint(peer_port))
    if top == F_REGISTER_PK:        # RegisterPkResponse {1: result = OK (0)}
        return message(F_REGISTER_PK_RESPONSE, b'\x08\x00')
    return None


def tcp_client(conn, addr, port, id_port):
    with conn:
        conn.settimeout(60)
        log('tcp %s:%d -> :%d accepted' % (addr[0], addr[1], port))
        try:
            if id_port:
                conn.sendall(frame(message(F_KEY_EXCHANGE, message(1, KEY))))
            buf = bytearray()
            while True:
                data = conn.recv(4096)
                if not data:
                    break
                if not id_port:
                    continue  # relay and web ports: accept and hold, answer nothing
                buf += data
                for msg in unframe(buf):
                    reply = answer(msg, addr[1])
                    log('tcp %s:%d -> :%d field %d%s' % (addr[0], addr[1], port, top_field(msg),
                                                        ' answered field %d' % top_field(reply) if reply else ''))
                    if reply:
                        conn.sendall(frame(reply))
        except OSError:
            pass


def tcp_listener(sock, port, id_port):
    while True:
        conn, addr = sock.accept()
        threading.Thread(target=tcp_client, args=(conn, addr, port, id_port), daemon=True).start()


def udp_listener(sock, port):
    while True:
        data, addr = sock.recvfrom(2048)
        reply = answer(data, addr[1]) if top_field(data) == F_REGISTER_PK else None
        log('udp %s:%d -> :%d field %d%s' % (addr[0], addr[1], port, top_field(data), ' answered' if reply else ''))
        if reply:
            sock.sendto(reply, addr)  # datagrams are not framed


LOG_LOCK = threading.Lock()


def log(text):
    with LOG_LOCK:
        sys.stderr.write('%s %s\n' % (time.strftime('%H:%M:%S'), text))
        sys.stderr.flush()


def start(target, *args):
    threading.Thread(target=target, args=args, daemon=True).start()


def main():
    p = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    p.add_argument('--releases', required=True, help='folder of release files (dorsandesk-<v>-<arch>.msi, prilavia-<v>.exe)')
    p.add_argument('--version', help='offer only this app version (default: the newest per arch in the folder)')
    p.add_argument('--force', action='store_true', help='answer is_force=true')
    p.add_argument('--cert', required=True, help='PEM server certificate (with chain) for the https names')
    p.add_argument('--key', required=True, help='PEM private key of --cert')
    p.add_argument('--bind', default='0.0.0.0', help='address to listen on (inside the sandbox: all of 203.0.113.0/24)')
    p.add_argument('--https-port', type=int, default=443)
    p.add_argument('--site-host', default='dorsandesk.ir')
    p.add_argument('--cdn-host', default='cdn.dorsandesk.ir')
    p.add_argument('--api-host', action='append', default=None,
                   help='host name of the version API (repeatable; default api.desk-vendor.example)')
    p.add_argument('--relay-host', default='api.relay-service.example')
    p.add_argument('--relay-config', default=os.path.join(HERE, '..', 'src', 'MilelixServers.cs'),
                   help='src/MilelixServers.cs to read the lists from, or a .json file served as is')
    p.add_argument('--no-id', action='store_true', help='do not start the id/relay stand-in')
    c = p.parse_args()
    c.api_hosts = [h.lower() for h in (c.api_host or ['api.desk-vendor.example'])]
    c.releases = Releases(c.releases, c.version)
    c.relay_config = relay_lists(c.relay_config)
    Handler.cfg = c

    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(c.cert, c.key)
    https = TLSServer((c.bind, c.https_port), ctx)
    start(https.serve_forever)

    if not c.no_id:
        for fam in FAMILIES:
            for port, id_port in ((fam * 1000 + 115, True), (fam * 1000 + 116, True), (fam * 1000 + 117, False),
                                  (fam * 1000 + 118, False), (fam * 1000 + 119, False)):
                s = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
                s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
                s.bind((c.bind, port))
                s.listen(64)
                start(tcp_listener, s, port, id_port)
            u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            u.bind((c.bind, fam * 1000 + 116))
            start(udp_listener, u, fam * 1000 + 116)

    offers = {k: c.releases.newest(k) for k in ('x86_64', 'x86', 'x86_64-server', 'tool')}
    log('releases %s: %s' % (c.releases.folder, ', '.join('%s=%s' % (k, v[1] if v else '-') for k, v in offers.items())))
    log('ready: https on %s:%d%s' % (c.bind, c.https_port, '' if c.no_id else ', id/relay on x115-x119 TCP and x116 UDP'))
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
