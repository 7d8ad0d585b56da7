#!/usr/bin/env python3
# Stand-in for an OpenAI-compatible chat service, for local testing only.
# It is not an AI: it reads the prompt built by BuildAiPrompt (instruction text,
# then {"engine":..,"requirement":..,"scripts":{"A":..}}), understands a few
# requirement patterns and answers with {"edits":[{"target","before","after"}]}
# that obey the ParseAiScriptResponse rules. Python 3 standard library only.
# Usage: python3 stubs/ai_server.py [PORT] [--key KEY]     (default port 8766)
import argparse, json, re, sys, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAX_AFTER = 60000
REPLACE = [re.compile(r'(?:把|将)\s*(.+?)\s*(?:替换为|替换成|改为|改成|换成)\s*(.+)'),
           re.compile(r'\breplace\s+(.+?)\s+with\s+(.+)', re.I)]
APPEND = [re.compile(r'在\s*(\[@?[^\]\r\n]+\])\s*(?:段|节|标签)?\s*的?\s*(?:末尾|最后|结尾|后面)?\s*(?:添加|加上|加入|插入|增加)\s*[:：]?\s*(.+)'),
          re.compile(r'\b(?:add|append|insert)\s+(.+?)\s+(?:to|into|at the end of)\s+(\[@?[^\]\r\n]+\])', re.I)]
COMMENT = re.compile(r'(?:添加注释|加上注释|加注释|\badd\s+(?:a\s+)?comment\b)(?:\s*[:：]\s*(.+))?', re.I)
QUOTES = ['“”', '‘’', '""', "''", '「」', '『』', '``']

def clean(s):
    s = s.strip().rstrip('。.!！').strip()
    for q in QUOTES:
        if len(s) >= 2 and s[0] == q[0] and s[-1] == q[1]:
            return s[1:-1]
    return s

def unique(t, seg):
    i = t.find(seg)  # overlapping repeats count, as in ParseAiScriptResponse
    return bool(seg) and i >= 0 and t.find(seg, i + 1) < 0

def line_start(t, i):
    return t.rfind('\n', 0, i) + 1

def line_end(t, i):
    j = t.find('\n', i)
    j = len(t) if j < 0 else j
    return j - 1 if j > i and t[j - 1] == '\r' else j

def widen(t, s, e, extra=4):
    """Grow [s,e) to whole lines, then by neighbouring lines, until the text is unique."""
    S, E = line_start(t, s), line_end(t, e)
    for step in range(2 * extra + 1):
        if unique(t, t[S:E]):
            return S, E
        nl = t.find('\n', E)
        up, down = S > 0, nl >= 0
        if up and (step % 2 == 0 or not down):
            S = line_start(t, S - 1)
        elif down:
            E = line_end(t, nl + 1)
        else:
            break
    return None

class Edits:
    def __init__(self, key, text):
        self.key, self.t, self.ranges = key, text, []
        self.eol = '\r\n' if '\r\n' in text else '\n'

    def add(self, S, E, after):
        if after == self.t[S:E] or any(S < e and s < E for s, e, _ in self.ranges):
            return False
        self.ranges.append((S, E, after))
        return True

    def replace(self, x, y):
        pos, seen = self.t.find(x), 0
        while pos >= 0 and seen < 200 and len(self.ranges) < 50:  # bounded work on huge scripts
            seen += 1
            r = widen(self.t, pos, pos + len(x))
            if r:  # every occurrence inside the widened text is replaced together
                self.add(r[0], r[1], self.t[r[0]:r[1]].replace(x, y))
            pos = self.t.find(x, pos + len(x))

    def append(self, label, text):
        lines, pos = [], 0  # (start, content end, stripped text)
        for raw in self.t.split('\n'):
            lines.append((pos, pos + len(raw.rstrip('\r')), raw.strip()))
            pos += len(raw) + 1
        heads = [i for i, l in enumerate(lines) if l[2].lower().startswith(label.lower())]
        if len(heads) != 1:
            return  # label missing or duplicated: ambiguous, skip
        last = heads[0]
        for i in range(heads[0] + 1, len(lines)):
            if lines[i][2].startswith('['):
                break
            if lines[i][2]:
                last = i
        end = lines[last][1]
        r = widen(self.t, end, end)
        if r:
            add = self.eol + text.replace('\\n', self.eol)
            self.add(r[0], r[1], self.t[r[0]:end] + add + self.t[end:r[1]])

    def comment(self, text):
        line = ';' + ' '.join(text.split())
        if self.t.startswith(line):
            return
        r = widen(self.t, 0, 0)
        if r:
            self.add(r[0], r[1], line + self.eol + self.t[r[0]:r[1]])

    def result(self):
        return [{'target': self.key, 'before': self.t[s:e], 'after': a} for s, e, a in sorted(self.ranges)]

def make_edits(requirement, scripts):
    out = []
    clauses = [c.strip() for c in re.split(r'[\r\n；]+', requirement) if c.strip()]
    for key in sorted(scripts):
        text = scripts[key]
        if text == '':
            say = ' '.join(requirement.split()) or 'Hello'
            out.append({'target': key, 'before': '', 'after': '[@main]\n#SAY\n' + say + '\\\n<关闭/@exit>\n'})
            continue
        ed = Edits(key, text)
        for c in clauses:
            m, n = APPEND[0].search(c), APPEND[1].search(c)
            if m or n:
                label, what = (m.group(1), m.group(2)) if m else (n.group(2), n.group(1))
                ed.append(label, clean(what))
                continue
            m = REPLACE[0].search(c) or REPLACE[1].search(c)
            if m:
                x, y = clean(m.group(1)), clean(m.group(2))
                if x and x != y:
                    ed.replace(x, y)
                continue
            m = COMMENT.search(c)
            if m:
                ed.comment(clean(m.group(1) or '') or requirement)
        out.extend(ed.result())
    kept, total = [], 0  # respect the combined 60000-character cap on "after"
    for e in out:
        if total + len(e['after']) <= MAX_AFTER and '\0' not in e['after']:
            kept.append(e)
            total += len(e['after'])
    return kept[:50]

def parse_prompt(prompt):
    dec = json.JSONDecoder()
    starts = [m.start() for m in re.finditer(r'\{\s*"engine"', prompt)]
    starts += [m.start() for m in re.finditer(r'\{', prompt)]
    for i in starts:
        try:
            obj, _ = dec.raw_decode(prompt, i)
        except ValueError:
            continue
        if isinstance(obj, dict) and isinstance(obj.get('scripts'), dict):
            obj['scripts'] = {k: v for k, v in obj['scripts'].items() if isinstance(v, str)}
            return obj
    return None

class Handler(BaseHTTPRequestHandler):
    server_version = 'MirAiStub/1.0'

    def log_message(self, fmt, *args):  # replaced by the one-line log in reply()
        pass

    def reply(self, code, obj, note):
        body = json.dumps(obj, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        sys.stderr.write('%s %s %s %d %s\n' % (time.strftime('%H:%M:%S'), self.command, self.path, code, note))

    def error(self, code, message, note):
        self.reply(code, {'error': {'message': message, 'type': 'invalid_request_error', 'param': None, 'code': None}}, note)

    def do_GET(self):
        self.error(405, 'Use POST with a chat completion request.', 'GET')

    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        raw = self.rfile.read(length) if length > 0 else b''
        key = self.server.api_key
        auth = self.headers.get('Authorization') or ''
        if key and auth != 'Bearer ' + key:
            return self.error(401, 'Incorrect API key provided.', 'bad key')
        try:
            req = json.loads(raw.decode('utf-8'))
            model = req.get('model') or 'stub'
            prompt = req['messages'][-1]['content']
            if not isinstance(prompt, str):
                raise ValueError('content must be a string')
        except (ValueError, KeyError, IndexError, TypeError, AttributeError, UnicodeDecodeError) as ex:
            return self.error(400, 'Malformed request: %s' % ex, 'malformed')
        data = parse_prompt(prompt)
        edits = make_edits(str(data.get('requirement') or ''), data['scripts']) if data else []
        content = json.dumps({'edits': edits}, ensure_ascii=False)
        self.reply(200, {'id': 'chatcmpl-' + uuid.uuid4().hex[:24], 'object': 'chat.completion',
                         'created': int(time.time()), 'model': model,
                         'choices': [{'index': 0, 'message': {'role': 'assistant', 'content': content},
                                      'finish_reason': 'stop'}]},
                   'model=%s scripts=%s edits=%d' % (model, ','.join(sorted(data['scripts'])) if data else '-', len(edits)))

def main():
    ap = argparse.ArgumentParser(description='Local stand-in for an OpenAI-compatible chat service.')
    ap.add_argument('port', nargs='?', type=int, default=8766)
    ap.add_argument('--key', help='require "Authorization: Bearer KEY"')
    args = ap.parse_args()
    srv = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    srv.api_key = args.key
    sys.stderr.write('AI stub on http://127.0.0.1:%d/v1/chat/completions\n' % args.port)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        srv.server_close()

if __name__ == '__main__':
    main()
