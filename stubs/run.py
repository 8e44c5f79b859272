#!/usr/bin/env python3
# Stands in for the outside HTTP services Marquee.Server calls: TMDB + images, OMDb, fanart.tv, OpenSubtitles, plex.tv +
# a Plex server, Nominatim, iTunes search, GitHub releases, Jellyfin/Emby, Radarr/Sonarr, podcast and IPTV hosts; also
# starts the DLNA renderer (dlna_renderer.py) and the SMTP sink (smtp_sink.py). 127.0.0.1 only, stdlib only; answers
# come from stubs/data/*.json, shaped after what the callers in src/ read.  Usage: python3 stubs/run.py [--https] [--quiet]
import gzip, hashlib, io, json, math, os, re, signal, ssl, struct, subprocess, sys, tarfile, threading, time, zlib
from datetime import datetime, timedelta, timezone
from email.utils import format_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote

HERE = os.path.dirname(os.path.abspath(__file__))
PORTS = {  # service: (port, host names served on 443 by Host header with --https)
    'tmdb': (9101, ['api.themoviedb.org']), 'images': (9102, ['image.tmdb.org', 'assets.fanart.tv']),
    'omdb': (9103, ['www.omdbapi.com']), 'fanart': (9104, ['webservice.fanart.tv']),
    'opensubtitles': (9105, ['api.opensubtitles.com']), 'plextv': (9106, ['plex.tv']),
    'nominatim': (9107, ['nominatim.openstreetmap.org']), 'itunes': (9108, ['itunes.apple.com']),
    'github': (9109, ['api.github.com']), 'pms': (9110, []), 'jellyfin': (9111, []), 'emby': (9112, []),
    'radarr': (9113, []), 'sonarr': (9114, []), 'files': (9115, []), 'dlna': (9116, [])}
SSDP_UDP, SMTP_PORT, SSH_PORT, HTTPS_PORT = 9117, 9125, 9122, 443
HOSTS = {h: s for s, (_, hs) in PORTS.items() for h in hs}
HTTPS, QUIET = '--https' in sys.argv, '--quiet' in sys.argv
D = {n[:-5]: json.load(open(os.path.join(HERE, 'data', n), encoding='utf-8'))
     for n in os.listdir(os.path.join(HERE, 'data')) if n.endswith('.json')}
LOCK = threading.Lock()
NOW = lambda: datetime.now(timezone.utc)
def link(svc, path, host=0):
    port, hosts = PORTS[svc]
    return f'https://{hosts[host]}{path}' if HTTPS and hosts else f'http://127.0.0.1:{port}{path}'

# ---------------------------------------------------------------- responses, routing, ranges
def R(body=b'', status=200, ctype='text/plain', **hdr): return status, body.encode() if isinstance(body, str) else body, ctype, hdr
def J(obj, status=200, **hdr): return R(json.dumps(obj), status, 'application/json; charset=utf-8', **hdr)
def X(xml, status=200): return R('<?xml version="1.0" encoding="UTF-8"?>\n' + xml, status, 'application/xml; charset=utf-8')
def esc(s): return str(s).replace('&', '&amp;').replace('<', '&lt;').replace('>', '&gt;').replace('"', '&quot;')
NOTFOUND = R('Not Found', 404)
ROUTES, GUARDS, MISSING = {}, {}, {}
def route(svcs, pattern, method='GET'):
    def deco(f):
        for s in svcs.split(): ROUTES.setdefault(s, []).append((method, re.compile(pattern + '$'), f))
        return f
    return deco

class Req:
    def __init__(self, h, svc):
        u = urlsplit(h.path)
        self.svc, self.method, self.path, self.h = svc, h.command, u.path, h.headers.get
        self.q = {k: v[-1] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
        n = int(h.headers.get('Content-Length') or 0)
        self.body = h.rfile.read(n) if n else b''
        if 'chunked' in (h.headers.get('Transfer-Encoding') or '').lower():
            while (size := int(h.rfile.readline().split(b';')[0], 16)):
                self.body += h.rfile.read(size); h.rfile.readline()
            while h.rfile.readline().strip(): pass
    def json(self):
        try: return json.loads(self.body or b'null') or {}
        except ValueError: return {}

class Handler(BaseHTTPRequestHandler):
    protocol_version, server_version = 'HTTP/1.1', 'stub/1'
    def log_message(self, *a): pass
    def dispatch(self):
        svc = self.server.svc or HOSTS.get((self.headers.get('Host') or '').split(':')[0].lower())
        if svc is None: return self.send(*R('unknown host', 404))
        r = Req(self, svc)
        res, seen = GUARDS.get(svc, lambda r: None)(r), False
        for m, rx, f in ROUTES.get(svc, []) if res is None else []:
            g = rx.match(r.path)
            if g and m in (r.method, 'GET' if r.method == 'HEAD' else ''): res = f(r, *g.groups()); break
            seen = seen or bool(g)
        res = res or (R('Method Not Allowed', 405) if seen else MISSING.get(svc, NOTFOUND))
        if not QUIET: print(f'[{svc}] {r.method} {self.path} -> {res[0]}', flush=True)
        self.send(*res)
    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = dispatch

    def send(self, status, body, ctype, hdr):
        m, n = re.fullmatch(r'bytes=(\d*)-(\d*)', self.headers.get('Range', '').strip()), len(body)
        if status == 200 and m and any(m.groups()):
            a, b = int(m[1]) if m[1] else max(0, n - int(m[2])), min(int(m[2]) if m[1] and m[2] else n - 1, n - 1)
            status, body, hdr = (416, b'', {'Content-Range': f'bytes */{n}'}) if a > b else \
                (206, body[a:b + 1], dict(hdr, **{'Content-Range': f'bytes {a}-{b}/{n}'}))
        self.send_response(status)
        for k, v in dict({'Content-Type': ctype, 'Content-Length': len(body), 'Accept-Ranges': 'bytes'}, **hdr).items(): self.send_header(k, str(v))
        self.end_headers()
        if self.command != 'HEAD': self.wfile.write(body)

def serve(port, svc, ctx=None):
    s = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    s.svc, s.daemon_threads = svc, True
    if ctx: s.socket = ctx.wrap_socket(s.socket, server_side=True)
    threading.Thread(target=s.serve_forever, daemon=True).start()

# ---------------------------------------------------------------- generated images and audio
def png(w, h, seed):
    c = hashlib.md5(seed.encode()).digest()
    raw = (b'\0' + c[:3] * w) * (h // 2) + (b'\0' + c[3:6] * w) * (h - h // 2)
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b'')

def wav(seconds, hz, rate=8000):
    n = int(seconds * rate)
    pcm = struct.pack(f'<{n}h', *(int(8000 * math.sin(2 * math.pi * hz * i / rate)) for i in range(n)))
    return b'RIFF' + struct.pack('<I4s4sIHHIIHH4sI', 36 + len(pcm), b'WAVE', b'fmt ', 16, 1, 1, rate, rate * 2, 2, 16, b'data', len(pcm)) + pcm

def pngs(o):  # every image name the data mentions; any other name is a 404
    if isinstance(o, (dict, list)): return set().union(set(), *map(pngs, o.values() if isinstance(o, dict) else o))
    return {o.rsplit('/', 1)[-1]} if isinstance(o, str) and o.endswith('.png') else set()
IMAGES = pngs(D)

@route('images', r'/t/p/(\w+)/([\w.-]+)')
def tmdb_image(r, size, name):
    m = re.fullmatch(r'[wh](\d+)|original', size)
    if name not in IMAGES or not m: return NOTFOUND
    w = min(int(m[1] or 400), 400)
    return R(png(w // 4, w * 3 // 8, name), ctype='image/png')

@route('images files', r'/(?:fanart|img)/([\w.-]+)')
def plain_image(r, name): return R(png(64, 36, name), ctype='image/png') if name in IMAGES else NOTFOUND

# ---------------------------------------------------------------- TMDB (api.themoviedb.org/3, snake_case)
T = D['tmdb']
MOV, SHOW = {m['id']: m for m in T['movies']}, {s['id']: s for s in T['shows']}
PPL, COLL = {p['id']: p for p in T['people']}, {c['id']: c for c in T['collections']}
GUARDS['tmdb'] = lambda r: None if (r.q.get('api_key') == T['api_key'] if 'api_key' in r.q else r.h('Authorization') == 'Bearer ' + T['bearer']) \
    else J({'success': False, 'status_code': 7, 'status_message': 'Invalid API key: You must be granted a valid key.'}, 401)
MISSING['tmdb'] = NF = J({'success': False, 'status_code': 34, 'status_message': 'The resource you requested could not be found.'}, 404)
BASE = ('id', 'original_language', 'overview', 'poster_path', 'backdrop_path', 'popularity', 'vote_average', 'vote_count', 'genre_ids')
def mres(m): return dict({k: m[k] for k in BASE}, media_type='movie', title=m['title'], original_title=m['title'], release_date=m['release_date'])
def tres(s): return dict({k: s[k] for k in BASE}, media_type='tv', name=s['name'], original_name=s['name'], first_air_date=s['first_air_date'])
def pres(p): return {'id': p['id'], 'media_type': 'person', 'name': p['name'], 'popularity': p['popularity'], 'profile_path': p['profile_path']}
def page(items, r, per=20):
    n = max(1, int(r.q.get('page') or 1))
    return J({'page': n, 'results': items[(n - 1) * per:n * per], 'total_pages': max(1, -(-len(items) // per)), 'total_results': len(items)})
def hit(q, *names): return bool(q) and any(q.lower() in (x or '').lower() for x in names)
def details(x, r, base, extra):
    app = r.q.get('append_to_response', '').split(',')
    d = dict(base(x), tagline=x['tagline'], genres=[{'id': g, 'name': T['genres'][str(g)]} for g in x['genre_ids']], **extra)
    if 'credits' in app: d['credits'] = {'cast': [dict(pres(PPL[p]), character=ch, order=i) for i, (p, ch) in enumerate(x['cast'])], 'crew': []}
    if 'videos' in app: d['videos'] = {'results': [{'key': k, 'site': 'YouTube', 'type': t, 'official': True, 'iso_639_1': 'en',
                                                    'published_at': at} for k, t, at in x['videos']]}
    if 'recommendations' in app: d['recommendations'] = {'page': 1, 'results': [(mres(MOV[i]) if i in MOV else tres(SHOW[i]))
                                                        for i in x['recommendations'] if i in MOV or i in SHOW], 'total_pages': 1}
    return d, app

@route('tmdb', r'/3/search/(movie|tv|person|multi)')
def tmdb_search(r, kind):
    q, y, out = r.q.get('query', ''), r.q.get('year') or r.q.get('first_air_date_year'), []
    if kind in ('movie', 'multi'): out += [mres(m) for m in T['movies'] if hit(q, m['title']) and y in (None, m['release_date'][:4])]
    if kind in ('tv', 'multi'): out += [tres(s) for s in T['shows'] if hit(q, s['name']) and y in (None, s['first_air_date'][:4])]
    if kind in ('person', 'multi'): out += [pres(p) for p in T['people'] if hit(q, p['name'])]
    return page(sorted(out, key=lambda o: -o['popularity']), r)

@route('tmdb', r'/3/find/(tt\d+)')
def tmdb_find(r, imdb):
    return J({'movie_results': [mres(m) for m in T['movies'] if m['imdb_id'] == imdb], 'person_results': [],
              'tv_results': [tres(s) for s in T['shows'] if s['imdb_id'] == imdb]})

@route('tmdb', r'/3/movie/(\d+)')
def tmdb_movie(r, i):
    m = MOV.get(int(i))
    if not m: return NF
    d, app = details(m, r, mres, dict(runtime=m['runtime'], imdb_id=m['imdb_id'], production_companies=[{'name': c} for c in m['companies']]))
    if m.get('collection'): d['belongs_to_collection'] = {k: COLL[m['collection']][k] for k in ('id', 'name', 'poster_path', 'backdrop_path')}
    if 'release_dates' in app: d['release_dates'] = {'results': [{'iso_3166_1': k, 'release_dates': [{'certification': v, 'type': 3}]}
                                                                 for k, v in m['cert'].items()]}
    return J(d)

def ext(s): return {'id': s['id'], 'imdb_id': s['imdb_id'], 'tvdb_id': s['tvdb_id']}

@route('tmdb', r'/3/tv/(\d+)')
def tmdb_tv(r, i):
    s = SHOW.get(int(i))
    if not s: return NF
    d, app = details(s, r, tres, dict(episode_run_time=s['episode_run_time'], networks=[{'name': c} for c in s['networks']],
        seasons=[{'season_number': z['season_number'], 'name': z['name'], 'episode_count': len(z['episodes'])} for z in s['seasons']]))
    if 'external_ids' in app: d['external_ids'] = ext(s)
    if 'content_ratings' in app: d['content_ratings'] = {'results': [{'iso_3166_1': k, 'rating': v} for k, v in s['ratings'].items()]}
    return J(d)

@route('tmdb', r'/3/tv/(\d+)/external_ids')
def tmdb_tv_ext(r, i): return J(ext(SHOW[int(i)])) if int(i) in SHOW else NF

@route('tmdb', r'/3/tv/(\d+)/season/(\d+)')
def tmdb_season(r, i, n):
    z = next((z for z in SHOW.get(int(i), {}).get('seasons', []) if z['season_number'] == int(n)), None)
    return J(dict({k: v for k, v in z.items() if k != 'episodes'}, episodes=[{'episode_number': e, 'name': t, 'overview': t + '.',
        'still_path': None, 'air_date': ad, 'runtime': rt, 'vote_average': va} for e, t, ad, rt, va in z['episodes']])) if z else NF

@route('tmdb', r'/3/collection/(\d+)')
def tmdb_collection(r, i):
    c = COLL.get(int(i))
    return J(dict(c, parts=sorted((mres(m) for m in T['movies'] if m.get('collection') == c['id']), key=lambda m: m['release_date']))) if c else NF

@route('tmdb', r'/3/person/(\d+)')
def tmdb_person(r, i):
    p = PPL.get(int(i))
    if not p: return NF
    d = dict(p)
    if 'combined_credits' in r.q.get('append_to_response', ''):
        cr = [dict(mres(m), character=ch) for m in T['movies'] for pid, ch in m['cast'] if pid == p['id']]
        cr += [dict(tres(s), character=ch, episode_count=sum(len(z['episodes']) for z in s['seasons'])) for s in T['shows'] for pid, ch in s['cast'] if pid == p['id']]
        d['combined_credits'] = {'cast': cr, 'crew': []}
    return J(d)

@route('tmdb', r'/3/trending/(all|movie|tv)/(?:day|week)')
def tmdb_trending(r, kind):
    out = [mres(MOV[t]) if isinstance(t, int) else tres(SHOW[int(t[3:])]) for t in T['trending']]
    return page([o for o in out if kind in ('all', o['media_type'])], r)

@route('tmdb', r'/3/discover/(movie|tv)')
def tmdb_discover(r, kind):
    date = 'release_date' if kind == 'movie' else 'first_air_date'
    out = [mres(m) for m in T['movies']] if kind == 'movie' else [tres(s) for s in T['shows']]
    if r.q.get('with_original_language'): out = [o for o in out if o['original_language'] in r.q['with_original_language'].split('|')]
    for k, v in r.q.items():  # e.g. primary_release_date.lte, first_air_date.gte, vote_count.gte
        if k[-4:] in ('.gte', '.lte'):
            f = k[:-4] if k[:-4] in ('vote_count', 'vote_average') else date
            val = (lambda x: x) if f == date else float
            out = [o for o in out if o[f] and (val(o[f]) >= val(v)) == (k[-3:] == 'gte') or val(o[f]) == val(v)]
    f, _, d = r.q.get('sort_by', 'popularity.desc').partition('.')
    out.sort(key=lambda o: o.get(date if 'date' in f else f) or 0, reverse=d != 'asc')
    return page(out, r)

# ---------------------------------------------------------------- OMDb (/?apikey=&i=) and fanart.tv (/v3/{movies|tv}/{id})
@route('omdb', r'/')
def omdb(r):
    o = D['omdb']; t = o['titles'].get(r.q.get('i', ''))
    if r.q.get('apikey') != o['apikey']: return J({'Response': 'False', 'Error': 'Invalid API key!'}, 401)
    return J(dict(t, imdbID=r.q['i'], Response='True')) if t else J({'Response': 'False', 'Error': 'Incorrect IMDb ID.'}, 404)

@route('fanart', r'/v3/(movies|tv)/(\w+)')
def fanart(r, kind, i):
    f = D['fanart']; e = f[kind].get(i)
    if (r.q.get('api_key') or r.h('api-key')) != f['api_key']: return J({'status': 'error', 'error message': 'Not authorized'}, 401)
    if not e: return J({'status': 'error', 'error message': 'Not found'}, 404)
    d = dict({'tmdb_id': i} if kind == 'movies' else {'thetvdb_id': i}, **{k: v for k, v in e.items() if not isinstance(v, list)})
    for k, v in e.items():
        if isinstance(v, list): d[k] = [{'id': str(zlib.crc32(n.encode()) % 99999), 'url': link('images', '/fanart/' + n, 1), 'lang': lg,
                                         'likes': str(lk)} for n, lg, lk in v]
    return J(d)

# ---------------------------------------------------------------- OpenSubtitles (api.opensubtitles.com/api/v1)
OS, OS_TOKENS, OS_USED = D['opensubtitles'], {}, {}
GUARDS['opensubtitles'] = lambda r: None if r.path.startswith('/download/') or r.h('Api-Key') == OS['api_key'] \
    else J({'message': 'You cannot consume this service', 'status': 401}, 401)
def os_file(fid): return next((s for s in OS['subtitles'] if s['file_id'] == fid), None)

@route('opensubtitles', r'/api/v1/infos/formats')
def os_formats(r): return J({'data': {'output_formats': ['srt', 'sub', 'webvtt', 'txt']}})

@route('opensubtitles', r'/api/v1/login', 'POST')
def os_login(r):
    b = r.json()
    if not b.get('password') or OS['users'].get(b.get('username')) != b['password']: return J({'message': 'Error, invalid username/password', 'status': 401}, 401)
    tok = 'os-token-' + hashlib.sha1(b['username'].encode()).hexdigest()[:12]; OS_TOKENS[tok] = b['username']
    return J({'user': {'allowed_downloads': OS['user_downloads']}, 'base_url': PORTS['opensubtitles'][1][0], 'token': tok, 'status': 200})

@route('opensubtitles', r'/api/v1/subtitles')
def os_search(r):
    q, out = r.q, []
    if not {'imdb_id', 'tmdb_id', 'parent_imdb_id', 'parent_tmdb_id', 'query', 'moviehash'} & set(q): return J({'data': [], 'total_count': 0})
    for s in OS['subtitles']:
        same = lambda k: k not in q or (str(int(q[k])) if q[k].isdigit() else q[k]) == str(s.get(k))
        if not all(map(same, ('imdb_id', 'tmdb_id', 'parent_imdb_id', 'parent_tmdb_id', 'season_number', 'episode_number', 'year'))) \
                or q.get('languages') and s['language'] not in q['languages'].split(',') or 'query' in q and not hit(q['query'], s['title']): continue
        a = {k: s.get(k, False) for k in ('language', 'release', 'download_count', 'hearing_impaired', 'machine_translated', 'from_trusted')}
        out.append({'id': s['id'], 'type': 'subtitle', 'attributes': dict(a, uploader={'name': s['uploader']}, fps=s.get('fps', 0),
            upload_date=s.get('upload_date'), foreign_parts_only=False, ai_translated=False, moviehash_match=q.get('moviehash', 1) == s.get('moviehash'),
            files=[{'file_id': s['file_id'], 'file_name': s['release'] + '.srt'}])})
    return J({'total_pages': 1, 'total_count': len(out), 'page': 1, 'data': out})

@route('opensubtitles', r'/api/v1/download', 'POST')
def os_download(r):
    auth = r.h('Authorization', '')
    user = OS_TOKENS.get(auth[7:]) if auth.startswith('Bearer ') else None
    if auth and not user: return J({'message': 'invalid token', 'status': 401}, 401)
    s = os_file(r.json().get('file_id'))
    if not s: return J({'message': 'Invalid file_id', 'status': 404}, 404)
    who, limit = (user, OS['user_downloads']) if user else ('', OS['anonymous_downloads'])
    with LOCK: used = OS_USED[who] = OS_USED.get(who, 0) + 1
    reset = (NOW() + timedelta(hours=12)).strftime('%Y-%m-%dT%H:%M:%SZ')
    if used > limit: return J({'requests': used, 'remaining': -1, 'message': f'You have downloaded your allowed {limit} subtitles for 24h.',
                               'reset_time_utc': reset}, 406)
    return J({'link': link('opensubtitles', f'/download/{s["file_id"]}/{quote(s["release"])}.srt'), 'file_name': s['release'] + '.srt',
              'requests': used, 'remaining': limit - used, 'reset_time_utc': reset})

@route('opensubtitles', r'/download/(\d+)/[^/]+')
def os_srt(r, fid):
    s = os_file(int(fid))
    return R(''.join(f'{n}\n00:00:{2 * n - 1:02},000 --> 00:00:{2 * n:02},000\n{t}\n\n' for n, t in enumerate(s['lines'], 1)),
             ctype='application/x-subrip') if s else NOTFOUND

# ---------------------------------------------------------------- Nominatim (/reverse?lat&lon&accept-language)
@route('nominatim', r'/reverse')
def nominatim(r):
    try: lat, lon = float(r.q['lat']), float(r.q['lon'])
    except (KeyError, ValueError): return J({'error': {'code': 400, 'message': 'Parameter lat/lon missing or invalid'}}, 400)
    km = lambda p: 111.2 * math.hypot(p['lat'] - lat, (p['lon'] - lon) * math.cos(math.radians(lat)))
    p = min(D['nominatim']['places'], key=km)
    if km(p) > D['nominatim']['max_km']: return J({'error': 'Unable to geocode'})
    a = dict(p['address'], **p.get('names', {}).get((r.q.get('accept-language') or 'en')[:2], {}))
    return J({'lat': str(p['lat']), 'lon': str(p['lon']), 'display_name': ', '.join(v for k, v in a.items() if k != 'country_code'), 'address': a})

# ---------------------------------------------------------------- iTunes podcast directory (/search?media=podcast&term=)
PODS = D['podcasts']['podcasts']
@route('itunes', r'/search')
def itunes(r):
    res = [{'wrapperType': 'track', 'kind': 'podcast', 'collectionId': p['id'], 'artistName': p['artist'], 'collectionName': p['name'],
            'feedUrl': link('files', f'/podcasts/{p["slug"]}.xml'), 'artworkUrl100': link('files', '/img/' + p['artwork']),
            'artworkUrl600': link('files', '/img/' + p['artwork']), 'primaryGenreName': p['genre'], 'trackCount': len(p['episodes'])}
           for p in PODS if hit(r.q.get('term'), p['name'], p['artist']) and r.q.get('media', 'all') in ('podcast', 'all')]
    res = res[:int(r.q.get('limit') or 50)]
    return J({'resultCount': len(res), 'results': res})

# ---------------------------------------------------------------- podcast hosts (RSS, OPML, audio) + IPTV provider (M3U, XMLTV)
AUDIO = {e['guid']: wav(e['seconds'], e['hz']) for p in PODS for e in p['episodes']}
@route('files', r'/podcasts/(?!opml\.xml)([\w-]+)\.xml')
def feed(r, slug):
    p = next((p for p in PODS if p['slug'] == slug), None)
    if not p: return NOTFOUND
    day = NOW().replace(hour=6, minute=0, second=0, microsecond=0)
    items = ''.join(f'<item><title>{esc(e["title"])}</title><guid isPermaLink="false">{e["guid"]}</guid>'
        f'<pubDate>{format_datetime(day - timedelta(days=e["days_ago"]), usegmt=True)}</pubDate><description>{esc(e["title"])}.</description>'
        f'<enclosure url="{link("files", "/audio/" + e["guid"] + ".wav")}" length="{len(AUDIO[e["guid"]])}" type="audio/wav"/>'
        f'<itunes:duration>00:00:{e["seconds"]:02}</itunes:duration>'
        + (f'<itunes:season>{e["season"]}</itunes:season><itunes:episode>{e["number"]}</itunes:episode>' if 'season' in e else '') + '</item>'
        for e in p['episodes'])
    return R('<?xml version="1.0" encoding="UTF-8"?>\n<rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd"><channel>'
             f'<title>{esc(p["name"])}</title><link>{link("files", "/")}</link><language>{p["language"]}</language>'
             f'<description>{esc(p["description"])}</description><itunes:author>{esc(p["artist"])}</itunes:author>'
             f'<itunes:image href="{link("files", "/img/" + p["artwork"])}"/><itunes:category text="{esc(p["genre"])}"/>'
             f'<itunes:explicit>{p["explicit"]}</itunes:explicit>{items}</channel></rss>', ctype='application/rss+xml; charset=utf-8')

@route('files', r'/podcasts/opml\.xml')
def opml(r):
    body = ''.join(f'<outline type="rss" text="{esc(p["name"])}" xmlUrl="{link("files", "/podcasts/" + p["slug"] + ".xml")}"/>' for p in PODS)
    return R(f'<?xml version="1.0" encoding="UTF-8"?>\n<opml version="2.0"><head><title>Stubs</title></head><body>{body}</body></opml>', ctype='text/x-opml')

@route('files', r'/audio/([\w-]+)\.wav')
def audio(r, guid): return R(AUDIO[guid], ctype='audio/wav') if guid in AUDIO else NOTFOUND

TV = D['iptv']
def m3u(): return '#EXTM3U\n' + ''.join(
    f'#EXTINF:-1 tvg-id="{c["id"]}" tvg-name="{c["name"]}" tvg-chno="{c["number"]}" tvg-logo="{link("files", "/img/" + c["logo"])}" '
    f'group-title="{c["group"]}",{c["name"]}\n{link("files", "/iptv/stream/" + c["id"] + ".wav")}\n' for c in TV['channels'])

def xmltv():  # programmes from hours_back before now to hours_ahead after, so the guide is always current
    slot, fmt = timedelta(minutes=TV['slot_minutes']), lambda t: t.strftime('%Y%m%d%H%M%S +0000')
    t0 = NOW().replace(minute=0, second=0, microsecond=0) - timedelta(hours=TV['hours_back'])
    ch = ''.join(f'<channel id="{c["id"]}"><display-name>{esc(c["name"])}</display-name></channel>' for c in TV['channels'])
    pr = ''.join(f'<programme start="{fmt(t0 + i * slot)}" stop="{fmt(t0 + (i + 1) * slot)}" channel="{c["id"]}">'
                 f'<title>{esc(TV["shows"][(i + k) % len(TV["shows"])])}</title><sub-title>Part {i + 1}</sub-title>'
                 f'<desc>Stub programme {i + 1}.</desc><category>{esc(c["group"])}</category></programme>' for k, c in enumerate(TV['channels'])
                 for i in range((TV['hours_back'] + TV['hours_ahead']) * 60 // TV['slot_minutes']))
    return f'<?xml version="1.0" encoding="UTF-8"?>\n<tv generator-info-name="stubs">{ch}{pr}</tv>'

@route('files', r'/iptv/(playlist\.m3u|guide\.xml)(\.gz)?')
def iptv(r, name, gz):
    body = (m3u() if name.endswith('m3u') else xmltv()).encode()
    return R(gzip.compress(body, mtime=0), ctype='application/gzip') if gz else R(body, ctype='audio/x-mpegurl' if gz is None and 'm3u' in name else 'application/xml')

@route('files', r'/iptv/stream/([\w.-]+)\.wav')
def iptv_stream(r, cid):
    ids = [c['id'] for c in TV['channels']]
    return R(wav(5, 200 + 50 * ids.index(cid)), ctype='audio/wav') if cid in ids else NOTFOUND

# ---------------------------------------------------------------- GitHub releases (api.github.com)
GH, ASSETS = D['github'], {}
def gh_find(repo, i): return next((a for x in GH['repos'].get(repo, []) for a in x['assets'] if a['id'] == int(i)), None)
def gh_bytes(a):  # a tar.gz made from the data, or the sha256 line of another asset
    if a['id'] not in ASSETS:
        if 'sha256_of' in a:
            src = next(x for rel in GH['repos'].values() for v in rel for x in v['assets'] if x['id'] == a['sha256_of'])
            ASSETS[a['id']] = f'{hashlib.sha256(gh_bytes(src)).hexdigest()}  {src["name"]}\n'.encode()
        else:
            buf = io.BytesIO()
            with tarfile.open(fileobj=buf, mode='w') as tf:
                for n, t in a['files'].items():
                    ti = tarfile.TarInfo(n); ti.size, ti.mtime = len(t.encode()), 1717243200; tf.addfile(ti, io.BytesIO(t.encode()))
            ASSETS[a['id']] = gzip.compress(buf.getvalue(), mtime=0)
    return ASSETS[a['id']]
def gh_asset(repo, a): return {'id': a['id'], 'name': a['name'], 'size': len(gh_bytes(a)), 'url': link('github', f'/repos/{repo}/releases/assets/{a["id"]}')}
GUARDS['github'] = lambda r: None if r.h('Authorization') in (None, 'Bearer ' + GH['token'], 'token ' + GH['token']) \
    else J({'message': 'Bad credentials', 'status': '401'}, 401)
MISSING['github'] = J({'message': 'Not Found', 'status': '404'}, 404)

@route('github', r'/repos/([\w.-]+/[\w.-]+)/releases')
def gh_releases(r, repo):
    if repo not in GH['repos']: return MISSING['github']
    out = [dict(x, html_url=f'https://github.com/{repo}/releases/tag/{x["tag_name"]}', assets=[gh_asset(repo, a) for a in x['assets']])
           for x in GH['repos'][repo]]
    n, per = int(r.q.get('page') or 1), int(r.q.get('per_page') or 30)
    return J(out[(n - 1) * per:n * per])

@route('github', r'/repos/([\w.-]+/[\w.-]+)/releases/assets/(\d+)')
def gh_asset_get(r, repo, i):
    a = gh_find(repo, i)
    return MISSING['github'] if not a else R(gh_bytes(a), ctype='application/octet-stream') \
        if 'application/octet-stream' in r.h('Accept', '') else J(gh_asset(repo, a))

# ---------------------------------------------------------------- plex.tv + Plex Media Server (X-Plex-Token)
PX, PINS = D['plex'], {}
def px_user(r):
    tok = r.h('X-Plex-Token') or r.q.get('X-Plex-Token')
    return next((u for u in [PX['owner']] + PX['shared'] + PX['home'] if tok and tok in (u.get('token'), u.get('server_token'))), None)
PX_401 = R('<html><body><h1>401 Unauthorized</h1></body></html>', 401, 'text/html')
PX_404 = R('<Response code="404" status="Not Found"/>', 404, 'application/xml')
GUARDS['plextv'] = lambda r: None if r.path.startswith('/api/v2/pins') or px_user(r) else PX_401
GUARDS['pms'] = lambda r: None if px_user(r) else PX_401

@route('plextv', r'/api/v2/pins', 'POST')
def pin_new(r):
    with LOCK:
        i = 7001 + len(PINS)
        PINS[i] = {'id': i, 'code': hashlib.sha1(str(i).encode()).hexdigest()[:25 if r.q.get('strong') == 'true' else 4], 'authToken': None,
                   'clientIdentifier': r.h('X-Plex-Client-Identifier'), 'expiresIn': 1800}
    return J(PINS[i], 201)

@route('plextv', r'/api/v2/pins/(\d+)')
def pin_get(r, i):
    p = PINS.get(int(i))
    if not p: return J({'errors': [{'code': 1020, 'message': 'Code not found or expired'}]}, 404)
    if PX['pin_auto_approve'] and not p['authToken']: p['authToken'] = PX['owner']['token']
    return J(p)

@route('plextv', r'/api/v2/pins/link', 'PUT')
def pin_link(r):  # what signing in at app.plex.tv/auth does: ?code=... with the user's X-Plex-Token
    p, u = next((p for p in PINS.values() if p['code'] == r.q.get('code')), None), px_user(r)
    if not p or not u: return J({'errors': [{'code': 1020, 'message': 'Code not found or expired'}]}, 404)
    p['authToken'] = u['token']
    return R(status=204)

@route('plextv', r'/api/v2/user')
def px_me(r):
    u = px_user(r)
    return J({'id': u['id'], 'title': u.get('title') or u.get('username'), 'username': u.get('username'), 'email': u.get('email')})

@route('plextv', r'/api/servers/([\w-]+)/shared_servers')
def px_shared(r, mid):
    return X('<MediaContainer machineIdentifier="%s">%s</MediaContainer>' % (mid, ''.join(
        f'<SharedServer userID="{u["id"]}" username="{esc(u["username"])}" email="{esc(u["email"])}" accessToken="{u["token"]}"/>'
        for u in PX['shared']))) if mid == PX['server']['machineIdentifier'] else PX_404

@route('plextv', r'/api/home/users')
def px_home(r):
    return X('<MediaContainer size="%d">%s</MediaContainer>' % (len(PX['home']), ''.join(f'<User id="{u["id"]}" title="{esc(u["title"])}" '
             f'username="{esc(u["username"])}" email="{esc(u["email"])}" protected="{int(u["protected"])}"/>' for u in PX['home'])))

@route('plextv', r'/api/home/users/(\d+)/switch', 'POST')
def px_switch(r, i):
    u = next((u for u in PX['home'] if u['id'] == int(i)), None)
    if not u: return PX_404
    if u['protected'] and r.q.get('pin') is None: return R('<Response code="401" status="PIN required"/>', 401, 'application/xml')
    return X(f'<user id="{u["id"]}" title="{esc(u["title"])}" authenticationToken="{u["token"]}"/>')

@route('plextv', r'/api/v2/resources')
def px_resources(r):
    u = px_user(r)
    return J([{'name': PX['server']['name'], 'provides': 'server', 'clientIdentifier': PX['server']['machineIdentifier'],
               'accessToken': u.get('server_token') or u['token'], 'connections': [{'uri': link('pms', ''), 'local': True}]}])

@route('pms', r'/identity')
def pms_identity(r): return J({'MediaContainer': {'size': 0, 'machineIdentifier': PX['server']['machineIdentifier'], 'version': PX['server']['version']}})

@route('pms', r'/library/sections')
def pms_sections(r): return J({'MediaContainer': {'size': len(PX['sections']), 'Directory': PX['sections']}})

@route('pms', r'/library/sections/(\w+)/all')
def pms_all(r, key):  # paged by the X-Plex-Container-Start/Size headers; view state is per token's user
    if not any(s['key'] == key for s in PX['sections']): return R('<html><body>404 Not Found</body></html>', 404, 'text/html')
    kind = {'1': 'movie', '2': 'show', '4': 'episode'}.get(r.q.get('type', ''))
    rows = [i for i in PX['items'] if i['section'] == key and kind in (None, i['type'])]
    start = int(r.h('X-Plex-Container-Start') or r.q.get('X-Plex-Container-Start') or 0)
    size = int(r.h('X-Plex-Container-Size') or r.q.get('X-Plex-Container-Size') or len(rows))
    views = PX['views'].get(str(px_user(r)['id']), {})
    md = [dict({k: v for k, v in i.items() if k not in ('section', 'guids')}, **views.get(i['ratingKey'], {}),
               **({'Guid': [{'id': g} for g in i['guids']]} if r.q.get('includeGuids') == '1' else {})) for i in rows[start:start + size]]
    return J({'MediaContainer': {'size': len(md), 'totalSize': len(rows), 'offset': start, 'Metadata': md}})

# ---------------------------------------------------------------- Jellyfin / Emby (token: X-Emby-Token, Authorization Token="", api_key)
MB = D['mediabrowser']
def mb_guard(r):
    r.path = re.sub(r'(?i)^/(emby|jellyfin)(?=/)', '', r.path)
    m = re.search(r'Token="([^"]*)"', r.h('Authorization') or r.h('X-Emby-Authorization') or '')
    tok = r.h('X-Emby-Token') or r.h('X-MediaBrowser-Token') or r.q.get('api_key') or (m and m[1])
    return None if r.path.lower() == '/system/info/public' or tok == MB['servers'][r.svc]['api_key'] else R('', 401)
GUARDS['jellyfin'] = GUARDS['emby'] = mb_guard
def mb_server(r): return {k: v for k, v in MB['servers'][r.svc].items() if k != 'api_key'}

@route('jellyfin emby', r'/(?i:system/info/public)')
def mb_public(r): return J(dict(mb_server(r), LocalAddress=link(r.svc, '')))

@route('jellyfin emby', r'/(?i:system/info)')
def mb_info(r): return J(dict(mb_server(r), OperatingSystem='Linux'))

@route('jellyfin emby', r'/(?i:users)')
def mb_users(r): return J(MB['users'])

@route('jellyfin emby', r'/(?i:users)/([\w-]+)/(?i:items)')
def mb_items(r, uid):  # IncludeItemTypes, Filters=IsPlayed|IsResumable, StartIndex, Limit
    if not any(u['Id'] == uid for u in MB['users']): return R('User not found', 404)
    q = {k.lower(): v for k, v in r.q.items()}
    types, f, rows = q.get('includeitemtypes', '').lower().split(','), q.get('filters', ''), []
    for i in MB['items']:
        u = dict({'PlayCount': 0, 'Played': False, 'PlaybackPositionTicks': 0}, **MB['userdata'].get(uid, {}).get(i['Id'], {}))
        if types != [''] and i['Type'].lower() not in types or 'IsPlayed' in f and not u['Played'] \
                or 'IsResumable' in f and (u['Played'] or not u['PlaybackPositionTicks']): continue
        rows.append(dict(i, UserData=u))
    start = int(q.get('startindex') or 0); lim = int(q.get('limit') or len(rows))
    return J({'Items': rows[start:start + lim], 'TotalRecordCount': len(rows), 'StartIndex': start})

# ---------------------------------------------------------------- Radarr / Sonarr (/api/v3, X-Api-Key)
ARR = {k: dict(v, added=list(v['existing'])) for k, v in D['arr'].items() if k[0] != '_'}
GUARDS['radarr'] = GUARDS['sonarr'] = lambda r: None if (r.h('X-Api-Key') or r.q.get('apikey')) == ARR[r.svc]['api_key'] else R('', 401)
MISSING['radarr'] = MISSING['sonarr'] = J({'message': 'NotFound'}, 404)
def arr_key(r): return 'tmdbId' if r.svc == 'radarr' else 'tvdbId'
def arr_kind(r, kind): return (kind == 'movie') == (r.svc == 'radarr')

@route('radarr sonarr', r'/api/v3/(system/status|qualityprofile|rootfolder|languageprofile)')
def arr_list(r, what): return J(ARR[r.svc][what.replace('system/', '')]) if what.replace('system/', '') in ARR[r.svc] else MISSING[r.svc]

@route('radarr sonarr', r'/api/v3/(movie|series)')
def arr_existing(r, kind):
    k = arr_key(r)
    return J([m for m in ARR[r.svc]['added'] if str(m.get(k)) == r.q.get(k, str(m.get(k)))]) if arr_kind(r, kind) else MISSING[r.svc]

@route('radarr', r'/api/v3/movie/lookup/tmdb')
def radarr_lookup(r):
    m = next((m for m in ARR['radarr']['lookup'] if str(m['tmdbId']) == r.q.get('tmdbId')), None)
    return J(dict(m, monitored=False)) if m else MISSING['radarr']

@route('sonarr', r'/api/v3/series/lookup')
def sonarr_lookup(r):
    t = r.q.get('term', '')
    return J([dict(s, monitored=False) for s in ARR['sonarr']['lookup'] if (t[5:] == str(s['tvdbId']) if t[:5] == 'tvdb:' else hit(t, s['title']))])

@route('radarr sonarr', r'/api/v3/(movie|series)', 'POST')
def arr_add(r, kind):
    a, b, k = ARR[r.svc], r.json(), arr_key(r)
    if not arr_kind(r, kind): return MISSING[r.svc]
    errs = [m for ok, m in [
        (b.get(k) in [x[k] for x in a['lookup']], f'{k} is not a known title'),
        (any(q['id'] == b.get('qualityProfileId') for q in a['qualityprofile']), "'Quality Profile Id' must be a valid profile"),
        (any(f['path'] == b.get('rootFolderPath') for f in a['rootfolder']), "'Root Folder Path' is not a root folder"),
        (b.get('languageProfileId') is None or any(x['id'] == b['languageProfileId'] for x in a.get('languageprofile', [])), 'Invalid language profile'),
        (not any(x.get(k) == b.get(k) for x in a['added']), f'This {kind} has already been added')] if not ok]
    if errs: return J([{'errorMessage': e} for e in errs], 400)
    with LOCK: b['id'] = max([x['id'] for x in a['added']] + [0]) + 1; a['added'].append(b)
    return J(b, 201)

# ---------------------------------------------------------------- start everything
def start_smtp(folder):  # aiosmtpd is Debian's python3-aiosmtpd, so try the system python too
    for py in (sys.executable, '/usr/bin/python3'):
        if subprocess.run([py, '-c', 'import aiosmtpd'], capture_output=True).returncode == 0:
            return subprocess.Popen([py, '-m', 'aiosmtpd', '-n', '-l', f'127.0.0.1:{SMTP_PORT}', '-c', 'smtp_sink.FileSink', folder],
                                    env=dict(os.environ, PYTHONPATH=HERE, PYTHONDONTWRITEBYTECODE='1'))
    print('SMTP: aiosmtpd missing (apt-get install -y python3-aiosmtpd); no mail sink')

def main():
    if '--hosts' in sys.argv: return print(' '.join(HOSTS))
    sys.path.insert(0, HERE); sys.dont_write_bytecode = True
    import dlna_renderer
    for svc, (port, _) in PORTS.items():
        if svc != 'dlna': serve(port, svc)
    dlna_renderer.start(PORTS['dlna'][0], SSDP_UDP)
    mail = os.environ.get('STUB_MAIL_DIR', os.path.join(HERE, '.run', 'mail'))
    os.makedirs(mail, exist_ok=True)
    smtp = start_smtp(mail)
    print('stubs on 127.0.0.1:\n' + ''.join(f'  {s:14} {p}  {" ".join(h)}\n' for s, (p, h) in PORTS.items())
          + f'  ssdp (udp)     {SSDP_UDP}\n  smtp           {SMTP_PORT}  mails -> {mail}\n  ssh            {SSH_PORT}  (stubs/ssh-setup.sh)')
    if HTTPS:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(os.path.join(HERE, '.certs', 'stubs.crt'), os.path.join(HERE, '.certs', 'stubs.key'))
        serve(HTTPS_PORT, None, ctx)
        print(f'  https          {HTTPS_PORT}  by Host header: {" ".join(HOSTS)}')
    sys.stdout.flush()
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    try: threading.Event().wait()
    except KeyboardInterrupt: pass
    finally:
        if smtp: smtp.terminate()

if __name__ == '__main__':
    main()
