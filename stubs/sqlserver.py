# Stand-in for SQL Server -- NOT the real product. A small TDS server that runs the SQL it
# receives on SQLite, so this project's tests and example can use the real
# System.Data.SqlClient (Mono) without a SQL Server. It covers only what this project sends:
# PRELOGIN/LOGIN7 without TLS, SQL batches, RPC (sp_executesql, stored procedures stored in
# the SQLite file, DeriveParameters) and a few T-SQL rewrites. Python 3 standard library only.
#
# Usage: python3 sqlserver.py --port 14330 --db file.sqlite --script schema.sql [--script ...]
# Prints "ready" once listening; SIGTERM/SIGINT stop it.
import argparse, datetime, os, re, signal, socket, socketserver, sqlite3, struct, sys, uuid

# ---- token constants -------------------------------------------------------------------
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
MORE, ERROR, COUNT, ATTN = 0x01, 0x02, 0x10, 0x20
CMDS = {'SELECT': 0xC1, 'INSERT': 0xC3, 'REPLACE': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}
COLLATION = b'\x09\x04\xd0\x00\x34'
TYPEINFO = {'i2': b'\x26\x02', 'i4': b'\x26\x04', 'i8': b'\x26\x08', 'bit': b'\x68\x01',
            'flt': b'\x6d\x08', 'guid': b'\x24\x10', 'dt': b'\x6f\x08',
            'nv': b'\xe7\x40\x1f' + COLLATION, 'plp': b'\xe7\xff\xff' + COLLATION}
# SqlDbType numbers for sp_procedure_params_100_managed (unknown types -> NVarChar)
SQLDBTYPE = {'bigint': 0, 'binary': 1, 'bit': 2, 'char': 3, 'datetime': 4, 'decimal': 5,
             'float': 6, 'int': 8, 'nchar': 10, 'ntext': 11, 'nvarchar': 12, 'real': 13,
             'uniqueidentifier': 14, 'smallint': 16, 'text': 18, 'tinyint': 20,
             'varbinary': 21, 'varchar': 22, 'date': 31}
EPOCH = datetime.datetime(1900, 1, 1)


class SqlError(Exception):
    def __init__(self, number, message):
        super().__init__(message)
        self.number = number


class Params(dict):
    """Parameters bound by name, case-insensitive as in T-SQL (sqlite3 looks names up without '@')."""
    def __setitem__(self, key, value):
        super().__setitem__(key.lstrip('@').lower(), value)

    def __getitem__(self, key):
        return super().__getitem__(key.lstrip('@').lower())


# ---- SQLite values <-> T-SQL values ----------------------------------------------------
def converter(parse):
    """A converter for a declared type; text that does not parse is returned as it is."""
    def convert(raw):
        try:
            return parse(raw.decode())
        except ValueError:
            return raw.decode()
    return convert


sqlite3.register_converter('uniqueidentifier', converter(uuid.UUID))
sqlite3.register_converter('datetime', converter(datetime.datetime.fromisoformat))
sqlite3.register_converter('bit', converter(lambda s: bool(int(s))))
sqlite3.register_converter('int', converter(int))


def to_sqlite(v):
    """A parameter value as stored: Guid upper-case text, datetime sortable ISO text, bool 1/0."""
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    if isinstance(v, datetime.datetime):
        return f'{v:%Y-%m-%d %H:%M:%S}.{v.microsecond // 1000:03d}'
    if isinstance(v, bool):
        return int(v)
    return v


# ---- T-SQL -> SQLite -------------------------------------------------------------------
LEAD = r'(?:\s+|--[^\n]*|/\*.*?\*/)*'            # whitespace and comments
BLANK = re.compile(LEAD + r';?' + LEAD, re.S)
PROC_RE = re.compile(LEAD + r'CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b(.*)', re.S | re.I)
PARAM_RE = re.compile(r'@(\w+)\s+(\w+)(?:\s*\(\s*(\w+))?')
SET_RE = re.compile(LEAD + r'SET\s+(\w+)\s+(ON|OFF)\b\s*;?', re.S | re.I)
WRAPPER = re.compile(r'\s*SET\s+(?:FMTONLY|NO_BROWSETABLE)\s+(?:ON|OFF)\s*;', re.I)
FMTONLY_ON = re.compile(r'SET\s+FMTONLY\s+ON\s*;', re.I)
PIECES = re.compile(r"(--[^\n]*|/\*.*?\*/|\b[Nn]?'(?:[^']|'')*'|'(?:[^']|'')*')", re.S)
GUID = re.compile(r'[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}', re.I)
TOP = re.compile(r'\bTOP\s*(?:\(\s*(\d+)\s*\)|(\d+)\b)', re.I)
REWRITES = [(re.compile(p, re.I), r) for p, r in [
    (r'\bWITH\s*\(\s*NOLOCK\s*\)|\(\s*NOLOCK\s*\)', ' '),
    (r'\[dbo\]\.|\bdbo\.', ''),
    (r'\(\s*max\s*\)', ''),
    (r'\bISNULL\s*\(', 'IFNULL('),
    (r'\bGETDATE\s*\(\s*\)', "strftime('%Y-%m-%d %H:%M:%f','now','localtime')")]]


def rewrite(stmt):
    """Rewrites one T-SQL statement for SQLite, leaving string literals alone (but for N and Guids)."""
    parts, limit = PIECES.split(stmt), None
    for i, p in enumerate(parts):
        if i % 2:                                  # a literal or a comment
            if p.startswith(('--', '/*')):
                parts[i] = ' '
            else:
                p = p[1:] if p[0] in 'Nn' else p
                parts[i] = p.upper() if GUID.fullmatch(p[1:-1]) else p
            continue
        for rx, rep in REWRITES:
            p = rx.sub(rep, p)
        m = TOP.search(p)
        if m and limit is None:
            limit, p = m[1] or m[2], p[:m.start()] + p[m.end():]
        parts[i] = p
    sql = ''.join(parts)
    return sql if limit is None else sql.rstrip().rstrip(';') + f' LIMIT {limit}'


def split(text):
    """Statements of a batch; a CREATE PROCEDURE takes the rest of the batch, as in T-SQL."""
    out, start = [], 0
    while start < len(text):
        if PROC_RE.match(text, start):
            out.append(text[start:])
            break
        end = text.find(';', start)
        while end >= 0 and not sqlite3.complete_statement(text[start:end + 1]):
            end = text.find(';', end + 1)
        end = len(text) if end < 0 else end + 1
        out.append(text[start:end])
        start = end
    return [s for s in out if not BLANK.fullmatch(s)]


def go_batches(script):
    return re.split(r'^[ \t]*GO[ \t]*\r?$', script, flags=re.M | re.I)


# ---- TDS encoding ----------------------------------------------------------------------
def bvar(s):
    b = s.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def usvar(s):
    b = s.encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def done(token, status, cmd, rows):
    return struct.pack('<BHHQ', token, status, cmd, rows)


def error_token(number, message):
    body = struct.pack('<iBB', number, 1, 16) + usvar(message) + bvar('sqlserver-stub') + bvar('') \
        + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def column_type(values):
    """TDS type of a result column from the Python types of its non-NULL values."""
    seen = [v for v in values if v is not None]
    kinds = {type(v) for v in seen}
    if kinds == {bool}:
        return 'bit'
    if kinds == {int}:
        return 'i4' if all(-2**31 <= v < 2**31 for v in seen) else 'i8'
    if kinds and kinds <= {int, float}:
        return 'flt'
    if kinds == {uuid.UUID}:
        return 'guid'
    if kinds == {datetime.datetime}:
        return 'dt'
    return 'plp' if any(len(str(v).encode('utf-16-le')) > 8000 for v in seen) else 'nv'


def encode(kind, v):
    if v is None:
        return b'\xff\xff' if kind == 'nv' else b'\xff' * 8 if kind == 'plp' else b'\x00'
    if kind[0] == 'i':
        n = int(kind[1])
        return bytes([n]) + int(v).to_bytes(n, 'little', signed=True)
    if kind == 'bit':
        return b'\x01' + (b'\x01' if v else b'\x00')
    if kind == 'flt':
        return b'\x08' + struct.pack('<d', v)
    if kind == 'guid':
        return b'\x10' + v.bytes_le
    if kind == 'dt':
        v = v.replace(tzinfo=None)
        ms = ((v.hour * 60 + v.minute) * 60 + v.second) * 1000 + v.microsecond / 1000
        days, ticks = (v.date() - EPOCH.date()).days, round(ms * 0.3)
        if ticks >= 300 * 86400:
            days, ticks = days + 1, 0
        return b'\x08' + struct.pack('<iI', days, ticks)
    b = str(v).encode('utf-16-le')
    if kind == 'nv':
        return struct.pack('<H', len(b)) + b
    return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'


def result_set(names, rows, kinds=None, send_rows=True):
    """COLMETADATA and ROW tokens; column types from `kinds` or from the values."""
    kinds = kinds or [column_type(col) for col in (zip(*rows) if rows else [()] * len(names))]
    out = bytearray(struct.pack('<BH', 0x81, len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack('<IH', 0, 0x0009) + TYPEINFO[kind] + bvar(name[:128])
    for row in rows if send_rows else []:
        out.append(0xD1)
        for kind, v in zip(kinds, row):
            out += encode(kind, v)
    return out


# ---- TDS decoding of RPC parameter values ----------------------------------------------
def read_plp(b, i):
    total = struct.unpack_from('<Q', b, i)[0]
    i += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, i
    chunks = []
    while True:
        n = struct.unpack_from('<I', b, i)[0]
        i += 4
        if n == 0:
            return b''.join(chunks), i
        chunks.append(b[i:i + n])
        i += n


def read_value(b, i):
    """One RPC parameter: TYPE_INFO then value. Returns (Python value, next offset)."""
    t = b[i]
    if t in (0x26, 0x68, 0x6D, 0x24, 0x6F):      # INTN BITN FLTN GUIDN DATETIMEN
        n, i = b[i + 2], i + 3
        d, i = bytes(b[i:i + n]), i + n
        if n == 0:
            return None, i
        if t == 0x26:
            return int.from_bytes(d, 'little', signed=True), i
        if t == 0x68:
            return d[0] != 0, i
        if t == 0x6D:
            return struct.unpack('<d' if n == 8 else '<f', d)[0], i
        if t == 0x24:
            return uuid.UUID(bytes_le=d), i
        days, ticks = struct.unpack('<iI', d)
        return EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3)), i
    if t == 0xE7:                                  # NVARCHAR, PLP when max is 0xFFFF
        maxlen, i = struct.unpack_from('<H', b, i + 1)[0], i + 8
        if maxlen == 0xFFFF:
            d, i = read_plp(b, i)
        else:
            n, i = struct.unpack_from('<H', b, i)[0], i + 2
            d, i = (None, i) if n == 0xFFFF else (b[i:i + n], i + n)
        return (None if d is None else bytes(d).decode('utf-16-le')), i
    if t == 0x63:                                  # NTEXT: i32 max, collation, i32 length, data
        n, i = struct.unpack_from('<i', b, i + 10)[0], i + 14
        return (None, i) if n < 0 else (bytes(b[i:i + n]).decode('utf-16-le'), i + n)
    raise SqlError(8016, f'Parameter type 0x{t:02X} is not supported by this stand-in.')


# ---- one client connection -------------------------------------------------------------
class Session:
    def __init__(self, path):
        self.db = sqlite3.connect(path, detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None,
                                  check_same_thread=False, timeout=30)
        self.nocount = False

    def run(self, text, params, out, token):
        """Runs the statements of `text`, appending result and DONE-type tokens to `out`."""
        fmtonly = bool(FMTONLY_ON.search(text))
        for stmt in split(WRAPPER.sub(' ', text)):
            m = PROC_RE.match(stmt)
            if m:
                self.create_procedure(m)
                out += done(token, MORE, 0, 0)
                continue
            while (m := SET_RE.match(stmt)):       # SET NOCOUNT ON etc. are handled here
                if m[1].upper() == 'NOCOUNT':
                    self.nocount = m[2].upper() == 'ON'
                stmt = stmt[m.end():]
            if BLANK.fullmatch(stmt):
                continue
            sql = rewrite(stmt)
            keyword = re.match(r'\s*(\w*)', sql)[1].upper()
            if fmtonly and keyword not in ('SELECT', 'WITH'):
                continue
            cur = self.db.execute(sql, params)
            if cur.description:
                rows = cur.fetchall()
                out += result_set([d[0] for d in cur.description], rows, send_rows=not fmtonly)
                cmd, n = 0xC1, len(rows)
            else:
                cmd, n = CMDS.get(keyword, 0), cur.rowcount
            counted = cmd and not self.nocount and not fmtonly
            out += done(token, MORE | (COUNT if counted else 0), cmd, max(n, 0))

    def create_procedure(self, m):
        name = m[1].split('.')[-1].strip('[]')
        self.db.execute('INSERT INTO __procedure VALUES (?, ?)', (name, m[3]))
        for pos, (pname, ptype, size) in enumerate(PARAM_RE.findall(m[2])):
            maxlen = 0 if size.lower() == 'max' else int(size) if size.isdigit() else None
            self.db.execute('INSERT INTO __procedure_param VALUES (?, ?, ?, ?, ?)',
                            (name, pos, pname, ptype.lower(), maxlen))

    def proc_params(self, name):
        return self.db.execute('SELECT name, type, maxlen FROM __procedure_param WHERE proc = ? '
                               'ORDER BY pos', (name,)).fetchall()

    def call_procedure(self, name, args, out):
        row = self.db.execute('SELECT body FROM __procedure WHERE name = ?', (name,)).fetchone()
        if row is None:
            raise SqlError(2812, f"Could not find stored procedure '{name}'.")
        params = Params()
        for pname, _, _ in self.proc_params(name):
            params[pname] = None                    # declared but not sent -> NULL
        for pname, value in args:
            params[pname] = to_sqlite(value)
        nocount = self.nocount
        try:
            self.run(row[0], params, out, DONEINPROC)
        finally:
            self.nocount = nocount

    def derive_parameters(self, args, out):
        """sp_procedure_params_100_managed, as SqlCommandBuilder.DeriveParameters reads it."""
        name = (dict(args).get('@procedure_name') or '').split('.')[-1].strip('[]')
        rows = []
        if self.db.execute('SELECT 1 FROM __procedure WHERE name = ?', (name,)).fetchone():
            rows.append(('@RETURN_VALUE', 4, 8, None, 10, 0, None, None, 'int',
                         None, None, None, None))
            for pname, ptype, maxlen in self.proc_params(name):
                rows.append(('@' + pname, 1, SQLDBTYPE.get(ptype, 12), maxlen, None, None,
                             None, None, ptype, None, None, None, None))
        names = ['PARAMETER_NAME', 'PARAMETER_TYPE', 'MANAGED_DATA_TYPE', 'CHARACTER_MAXIMUM_LENGTH',
                 'NUMERIC_PRECISION', 'NUMERIC_SCALE', 'TYPE_CATALOG_NAME', 'TYPE_SCHEMA_NAME',
                 'TYPE_NAME', 'XML_CATALOGNAME', 'XML_SCHEMANAME', 'XML_SCHEMACOLLECTIONNAME',
                 'SS_DATETIME_PRECISION']
        kinds = ['nv', 'i2', 'i2', 'i4', 'i2', 'i2', 'nv', 'nv', 'nv', 'nv', 'nv', 'nv', 'i4']
        out += result_set(names, rows, kinds)
        out += done(DONEINPROC, MORE | COUNT, 0xC1, len(rows))

    # ---- messages ----
    def prelogin(self, data):
        options, payload = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'),
                            (3, b''), (4, b'\x00')], b''
        table, offset = b'', len(options) * 5 + 1
        for token, value in options:
            table += struct.pack('>BHH', token, offset + len(payload), len(value))
            payload += value
        return table + b'\xff' + payload

    def login(self, data):
        offset, length = struct.unpack_from('<HH', data, 68)
        database = bytes(data[offset:offset + 2 * length]).decode('utf-16-le') or 'master'
        ack = b'\x01\x74\x00\x00\x04' + bvar('sqlserver-stub') + b'\x13\x00\x0f\xa1'
        return (envchange(1, bvar(database), bvar('master'))
                + envchange(7, bytes([len(COLLATION)]) + COLLATION, b'\x00')
                + struct.pack('<BH', 0xAD, len(ack)) + ack + done(DONE, 0, 0, 0))

    def batch(self, data):
        text = bytes(data[struct.unpack_from('<I', data)[0]:]).decode('utf-16-le')
        out = bytearray()
        try:
            self.run(text, {}, out, DONE)
        except Exception as e:
            return out + error_token(getattr(e, 'number', 50000), str(e)) + done(DONE, ERROR, 0, 0)
        if not out:
            return done(DONE, 0, 0, 0)
        out[-12] &= ~MORE                             # the last DONE ends the reply
        return out

    def rpc(self, data):
        out = bytearray()
        try:
            i = struct.unpack_from('<I', data)[0]
            n, i = struct.unpack_from('<H', data, i)[0], i + 2
            if n == 0xFFFF:
                proc_id, i = struct.unpack_from('<H', data, i)[0], i + 2
                name = {10: 'sp_executesql'}.get(proc_id, f'procedure id {proc_id}')
            else:
                name, i = bytes(data[i:i + 2 * n]).decode('utf-16-le'), i + 2 * n
            i += 2                                    # option flags
            args = []
            while i < len(data):
                n = data[i]
                pname, i = bytes(data[i + 1:i + 1 + 2 * n]).decode('utf-16-le'), i + 2 + 2 * n
                value, i = read_value(data, i)
                args.append((pname, value))
            name = name.split('.')[-1].strip('[]')
            if name.lower() == 'sp_executesql':
                params = Params()
                for pname, value in args[2:]:
                    params[pname] = to_sqlite(value)
                self.run(args[0][1] or '', params, out, DONEINPROC)
            elif name.lower() == 'sp_procedure_params_100_managed':
                self.derive_parameters(args, out)
            else:
                self.call_procedure(name, args, out)
        except Exception as e:
            return out + error_token(getattr(e, 'number', 50000), str(e)) + done(DONEPROC, ERROR, 0xE0, 0)
        return out + b'\x79\x00\x00\x00\x00' + done(DONEPROC, 0, 0xE0, 0)

    def reply(self, kind, data):
        handler = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch, 0x03: self.rpc}.get(kind)
        if handler:
            return handler(data)
        if kind == 0x06:                              # attention: acknowledge
            return done(DONE, ATTN, 0, 0)
        return error_token(50000, f'Request type 0x{kind:02X} is not supported.') + done(DONE, ERROR, 0, 0)


# ---- network ---------------------------------------------------------------------------
def recv_exact(sock, n):
    buf = bytearray()
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        sock = self.request
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        session = Session(self.server.db_path)
        try:
            while True:
                kind, data = None, bytearray()
                while True:                           # reassemble one message
                    header = recv_exact(sock, 8)
                    if header is None:
                        return
                    kind = kind if kind is not None else header[0]
                    if header[1] & 0x08:              # pooled connection reset
                        session.nocount = False
                    body = recv_exact(sock, struct.unpack('>H', header[2:4])[0] - 8)
                    if body is None:
                        return
                    data += body
                    if header[1] & 0x01:
                        break
                reply = bytes(session.reply(kind, data))
                packets = [reply[p:p + 4088] for p in range(0, len(reply), 4088)] or [b'']
                sock.sendall(b''.join(struct.pack('>BBHHBB', 0x04, n == len(packets) - 1, len(p) + 8,
                                                  51, (n + 1) % 256, 0) + p   # header + <=4088 bytes
                                      for n, p in enumerate(packets)))
        except OSError:
            pass
        finally:
            session.db.close()


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True
    block_on_close = False                            # stop even while clients stay connected


def main():
    ap = argparse.ArgumentParser(description='SQL Server stand-in (TDS on SQLite) for tests.')
    ap.add_argument('--port', type=int, required=True)
    ap.add_argument('--db', required=True)
    ap.add_argument('--script', action='append', default=[])
    args = ap.parse_args()
    fresh = not os.path.exists(args.db) or os.path.getsize(args.db) == 0
    setup = Session(args.db)
    setup.db.execute('CREATE TABLE IF NOT EXISTS __procedure (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)')
    setup.db.execute('CREATE TABLE IF NOT EXISTS __procedure_param '
                     '(proc TEXT COLLATE NOCASE, pos INT, name TEXT, type TEXT, maxlen INT)')
    for path in args.script if fresh else []:
        with open(path, encoding='utf-8-sig') as f:
            for batch in go_batches(f.read()):
                try:
                    setup.run(batch, {}, bytearray(), DONE)
                except Exception as e:
                    sys.exit(f'{path}: {e}\n{batch.strip()}')
    setup.db.close()
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: sys.exit(0))
    server = Server(('127.0.0.1', args.port), Handler)
    server.db_path = args.db
    print('ready', flush=True)
    try:
        server.serve_forever()
    finally:
        server.server_close()


if __name__ == '__main__':
    main()
