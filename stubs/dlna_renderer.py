#!/usr/bin/env python3
# Stands in for a UPnP/DLNA MediaRenderer (a TV) driven by the Cast code: answers unicast SSDP M-SEARCH on 127.0.0.1 (UDP),
# serves a device description with AVTransport:1 + ConnectionManager:1 and their SOAP actions, keeps transport state, and
# on SetAVTransportURI + Play fetches the first bytes of the URL (loopback URLs only; an HLS playlist's first entry too).
# GET /state shows state, fetch result and action log as JSON.  Alone: python3 dlna_renderer.py [http_port] [udp_port]
import ipaddress, json, re, socket, sys, threading, time, urllib.request
import xml.etree.ElementTree as ET
from email.utils import formatdate
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, urljoin

UDN, DEV = 'uuid:5f9ec1b6-2b7a-4c1e-9d00-000000009116', 'urn:schemas-upnp-org:device:MediaRenderer:1'
AVT, CM = 'urn:schemas-upnp-org:service:AVTransport:1', 'urn:schemas-upnp-org:service:ConnectionManager:1'
SINK = ','.join('http-get:*:%s:*' % m for m in 'video/mp4 video/x-matroska video/mpeg video/mp2t video/vnd.dlna.mpeg-tts audio/mpeg '
                'audio/mp4 audio/flac audio/wav image/jpeg image/png application/vnd.apple.mpegurl application/x-mpegurl text/vtt'.split())
ACTIONS = {AVT: 'SetAVTransportURI Play Pause Stop Seek GetTransportInfo GetPositionInfo'.split(),
           CM: 'GetProtocolInfo GetCurrentConnectionIDs'.split()}
S = {'uri': '', 'meta': '', 'state': 'NO_MEDIA_PRESENT', 'status': 'OK', 'duration': '0:00:00', 'pos': 0.0, 'since': None, 'fetch': None, 'log': []}
LOCK, PORT = threading.Lock(), [9116]

class Fault(Exception): pass
def hms(t): t = int(t); return f'{t // 3600}:{t // 60 % 60:02}:{t % 60:02}'
def position(): return S['pos'] + (time.monotonic() - S['since'] if S['state'] == 'PLAYING' and S['since'] else 0)
def esc(s): return str(s).replace('&', '&amp;').replace('<', '&lt;').replace('>', '&gt;').replace('"', '&quot;')

def get(url, n=65535):  # literal loopback hosts only, so nothing (not even a DNS lookup) leaves the machine
    h = urlsplit(url).hostname or ''
    try: ok = h == 'localhost' or ipaddress.ip_address(h).is_loopback
    except ValueError: ok = False
    if not ok: raise ValueError('refusing a non-loopback URL: ' + url)
    with urllib.request.urlopen(urllib.request.Request(url, headers={'Range': f'bytes=0-{n}', 'User-Agent': 'StubRenderer/1'}), timeout=10) as r:
        return {'url': url, 'status': r.status, 'content_type': r.headers.get('Content-Type'), 'bytes': len(body := r.read(n + 1))}, body

def fetch(uri):
    try:
        f, body = get(uri)
        first = next((l.strip() for l in body.decode(errors='replace').splitlines() if l.strip() and l[0] != '#'), None)
        if body.startswith(b'#EXTM3U') and first: f['next'] = get(urljoin(uri, first))[0]
    except Exception as e:
        f = {'url': uri, 'error': str(e)}
    with LOCK:
        S['fetch'] = dict(f, at=time.time())
        if S['uri'] == uri and S['state'] == 'TRANSITIONING':
            ok = 'error' not in f
            S.update(state='PLAYING' if ok else 'STOPPED', status='OK' if ok else 'ERROR_OCCURRED', since=time.monotonic())

def act(name, a):  # one SOAP action against the single transport (InstanceID 0); raises Fault(code, text)
    if name == 'SetAVTransportURI':
        if not (a.get('CurrentURI') or '').strip(): raise Fault(714, 'Illegal MIME-type')
        d = re.search(r'duration="(\d+:\d\d:\d\d)', a.get('CurrentURIMetaData') or '')
        S.update(uri=a['CurrentURI'].strip(), meta=a.get('CurrentURIMetaData') or '', state='STOPPED', status='OK', pos=0.0, since=None,
                 fetch=None, duration=d[1] if d else '0:00:00')
    elif name == 'Play':
        if not S['uri']: raise Fault(701, 'Transition not available')
        if S['state'] == 'PAUSED_PLAYBACK': S.update(state='PLAYING', since=time.monotonic())
        elif S['state'] != 'PLAYING':
            S.update(state='TRANSITIONING', pos=0.0)
            threading.Thread(target=fetch, args=(S['uri'],), daemon=True).start()
    elif name == 'Pause':
        if S['state'] != 'PLAYING': raise Fault(701, 'Transition not available')
        S.update(pos=position(), state='PAUSED_PLAYBACK', since=None)
    elif name == 'Stop':
        if S['uri']: S.update(state='STOPPED', pos=0.0, since=None)
    elif name == 'Seek':
        m = re.fullmatch(r'(\d+):(\d\d):(\d\d)(\.\d+)?', a.get('Target') or '')
        if a.get('Unit') not in ('REL_TIME', 'ABS_TIME'): raise Fault(710, 'Seek mode not supported')
        if not m or not S['uri']: raise Fault(711, 'Illegal seek target')
        S.update(pos=float(int(m[1]) * 3600 + int(m[2]) * 60 + int(m[3])), since=time.monotonic())
    elif name == 'GetTransportInfo': return {'CurrentTransportState': S['state'], 'CurrentTransportStatus': S['status'], 'CurrentSpeed': '1'}
    elif name == 'GetPositionInfo':
        return {'Track': int(bool(S['uri'])), 'TrackDuration': S['duration'], 'TrackMetaData': S['meta'], 'TrackURI': S['uri'],
                'RelTime': hms(position()), 'AbsTime': hms(position()), 'RelCount': 2147483647, 'AbsCount': 2147483647}
    elif name == 'GetProtocolInfo': return {'Source': '', 'Sink': SINK}
    elif name == 'GetCurrentConnectionIDs': return {'ConnectionIDs': '0'}
    return {}

def envelope(body): return ('<?xml version="1.0" encoding="utf-8"?>\n<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" '
                            's:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>' + body + '</s:Body></s:Envelope>')
DESC = ('<?xml version="1.0" encoding="utf-8"?>\n<root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major><minor>0</minor>'
        f'</specVersion><device><deviceType>{DEV}</deviceType><friendlyName>Stub Renderer</friendlyName><manufacturer>Marquee Stubs</manufacturer>'
        f'<modelName>StubRenderer</modelName><UDN>{UDN}</UDN><serviceList>' + ''.join(
            f'<service><serviceType>{t}</serviceType><serviceId>urn:upnp-org:serviceId:{n}</serviceId><SCPDURL>/{n}/scpd.xml</SCPDURL>'
            f'<controlURL>/{n}/control</controlURL><eventSubURL>/{n}/event</eventSubURL></service>' for t, n in ((AVT, 'AVTransport'), (CM, 'ConnectionManager')))
        + '</serviceList></device></root>')
def scpd(t): return ('<?xml version="1.0"?>\n<scpd xmlns="urn:schemas-upnp-org:service-1-0"><specVersion><major>1</major><minor>0</minor></specVersion>'
                     '<actionList>' + ''.join(f'<action><name>{a}</name></action>' for a in ACTIONS[t]) + '</actionList><serviceStateTable/></scpd>')
SERVICES = {'AVTransport': AVT, 'ConnectionManager': CM}

class H(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    def log_message(self, *a): pass
    def reply(self, status, body, ctype='text/xml; charset="utf-8"'):
        b = body.encode()
        self.send_response(status)
        for k, v in (('Content-Type', ctype), ('Content-Length', len(b)), ('Server', 'Linux/6 UPnP/1.0 StubRenderer/1')): self.send_header(k, str(v))
        self.end_headers(); self.wfile.write(b)

    def do_GET(self):
        p = urlsplit(self.path).path.split('/')
        if p[1:] == ['description.xml']: return self.reply(200, DESC)
        if len(p) == 3 and p[1] in SERVICES and p[2] == 'scpd.xml': return self.reply(200, scpd(SERVICES[p[1]]))
        if p[1:] == ['state']:
            with LOCK: return self.reply(200, json.dumps(dict(S, position=hms(position()), since=None)), 'application/json')
        self.reply(404, 'Not Found', 'text/plain')

    def do_POST(self):
        p = urlsplit(self.path).path.split('/')
        t = SERVICES.get(p[1]) if len(p) == 3 and p[2] == 'control' else None
        if not t: return self.reply(404, 'Not Found', 'text/plain')
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            call = next(iter(next(e for e in ET.fromstring(body).iter() if e.tag.endswith('}Body'))))
            name, args = call.tag.split('}')[-1], {c.tag.split('}')[-1]: c.text or '' for c in call}
            if name not in ACTIONS[t] or (self.headers.get('SOAPACTION') or '#' + name).strip('"').split('#')[-1] != name: raise Fault(401, 'Invalid Action')
            with LOCK:
                out = act(name, args) or {}
                S['log'] = S['log'][-49:] + [{'action': name, 'args': {k: v for k, v in args.items() if k != 'CurrentURIMetaData'}, 'at': time.time()}]
        except (ET.ParseError, StopIteration):
            return self.fault(402, 'Invalid Args')
        except Fault as f:
            return self.fault(*f.args)
        self.reply(200, envelope(f'<u:{name}Response xmlns:u="{t}">' + ''.join(f'<{k}>{esc(v)}</{k}>' for k, v in out.items()) + f'</u:{name}Response>'))

    def fault(self, code, text):
        self.reply(500, envelope('<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns="urn:'
                                 f'schemas-upnp-org:control-1-0"><errorCode>{code}</errorCode><errorDescription>{text}</errorDescription></UPnPError></detail></s:Fault>'))

def ssdp(port):  # unicast only: bound to 127.0.0.1, never joins 239.255.255.250, never broadcasts
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(('127.0.0.1', port))
    while True:
        data, addr = sock.recvfrom(4096)
        text = data.decode(errors='replace')
        st = (re.search(r'^ST:\s*(.+?)\s*$', text, re.M | re.I) or [None, ''])[1]
        if not text.startswith('M-SEARCH') or 'ssdp:discover' not in text: continue
        for s in [UDN, 'upnp:rootdevice', DEV, AVT, CM] if st == 'ssdp:all' else [st] if st in (UDN, 'upnp:rootdevice', DEV, AVT, CM) else []:
            sock.sendto((f'HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: {formatdate(usegmt=True)}\r\nEXT:\r\nLOCATION: http://127.0.0.1:'
                         f'{PORT[0]}/description.xml\r\nSERVER: Linux/6 UPnP/1.0 StubRenderer/1\r\nST: {s}\r\nUSN: {UDN if s == UDN else UDN + "::" + s}\r\n\r\n').encode(), addr)

def start(http_port=9116, udp_port=9117):
    PORT[0] = http_port
    srv = ThreadingHTTPServer(('127.0.0.1', http_port), H)
    srv.daemon_threads = True
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    threading.Thread(target=ssdp, args=(udp_port,), daemon=True).start()

if __name__ == '__main__':
    hp, up = map(int, (sys.argv[1:] + ['9116', '9117'][len(sys.argv[1:]):])[:2])
    start(hp, up)
    print(f'DLNA renderer: http://127.0.0.1:{hp}/description.xml, SSDP udp 127.0.0.1:{up}', flush=True)
    threading.Event().wait()
