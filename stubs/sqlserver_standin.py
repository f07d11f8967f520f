#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which cannot run on these machines.

A small TDS 7.4 server on 127.0.0.1 for System.Data.SqlClient: PRELOGIN (encryption not
supported), LOGIN7 (any login is accepted), RPC calls of stored procedures, results and errors
as TDS tokens. It reads the procedures from the schema file (003's sql/TeamMessenger.sql), runs
their bodies against SQLite, statement by statement, and returns the rows of their SELECTs.

Usage: sqlserver_standin.py SCHEMA.sql DATABASE.sqlite PORT

Translations from T-SQL for constructs that have no form both accept:
  - batches are separated by GO lines; CREATE PROCEDURE name @p TYPE, ... AS BEGIN ... END
    is kept as a procedure whose body runs with the RPC's parameters bound by name
  - VARBINARY(MAX) -> BLOB, NVARCHAR(MAX) -> NVARCHAR
  - INT IDENTITY(1,1) PRIMARY KEY -> INTEGER PRIMARY KEY
  - DATEADD(day, N, CURRENT_TIMESTAMP) -> datetime('now', 'N day')
  - EXEC name -> runs that procedure's body
"""
import re
import socketserver
import sqlite3
import struct
import sys
import threading

TRANSLATIONS = [
    (re.compile(r"VARBINARY\(MAX\)", re.I), "BLOB"),
    (re.compile(r"NVARCHAR\(MAX\)", re.I), "NVARCHAR"),
    (re.compile(r"INT\s+IDENTITY\(1,\s*1\)\s+PRIMARY\s+KEY", re.I), "INTEGER PRIMARY KEY"),
    (re.compile(r"DATEADD\(\s*day\s*,\s*(-?\d+)\s*,\s*CURRENT_TIMESTAMP\s*\)", re.I), r"datetime('now', '\1 day')"),
]
PROCEDURE = re.compile(r"^\s*CREATE\s+PROCEDURE\s+(\w+)(.*?)\bAS\s+BEGIN\b(.*)\bEND\s*$", re.I | re.S)
EXEC = re.compile(r"^EXEC\s+(\w+)$", re.I)


def translate(sql):
    for pattern, replacement in TRANSLATIONS:
        sql = pattern.sub(replacement, sql)
    return sql


class Database:
    def __init__(self, schema_path, db_path):
        self.lock = threading.Lock()
        self.db = sqlite3.connect(db_path, check_same_thread=False, isolation_level=None)
        self.procedures = {}
        with open(schema_path, encoding="utf-8") as f:
            text = "\n".join(l for l in f.read().splitlines() if not l.strip().startswith("--"))
        fresh = not self.db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall()
        for batch in re.split(r"^\s*GO\s*$", text, flags=re.M | re.I):
            if not batch.strip():
                continue
            match = PROCEDURE.match(batch)
            if match:
                params = re.findall(r"@(\w+)", match.group(2))
                body = [translate(s).strip() for s in match.group(3).split(";") if s.strip()]
                self.procedures[match.group(1).lower()] = (params, body)
            elif fresh:
                self.db.execute(translate(batch))

    def call(self, name, args):
        """Runs a procedure; returns the result sets of its SELECTs as (columns, rows)."""
        with self.lock:
            self.db.execute("BEGIN")
            try:
                results = self._run(name, args)
                self.db.execute("COMMIT")
                return results
            except Exception:
                self.db.execute("ROLLBACK")
                raise

    def _run(self, name, args):
        if name.lower() not in self.procedures:
            raise LookupError("Could not find stored procedure '%s'." % name)
        params, body = self.procedures[name.lower()]
        bound = {p: args.get(p.lower()) for p in params}
        results = []
        for statement in body:
            nested = EXEC.match(statement)
            if nested:
                results += self._run(nested.group(1), {})
                continue
            cursor = self.db.execute(statement, bound)
            if cursor.description:
                results.append(([d[0] for d in cursor.description], cursor.fetchall()))
        return results


# ---- TDS encoding -------------------------------------------------------------------------

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(s):
    data = s.encode("utf-16-le")
    return bytes([len(s)]) + data


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count=0):
    return bytes([kind]) + struct.pack("<HHQ", status, 0, count)


def plp(data):
    if data is None:
        return b"\xff" * 8
    out = struct.pack("<Q", len(data))
    if data:
        out += struct.pack("<I", len(data)) + data
    return out + struct.pack("<I", 0)


def column_kind(rows, index):
    for row in rows:
        value = row[index]
        if isinstance(value, int):
            return "int"
        if isinstance(value, bytes):
            return "binary"
        if value is not None:
            return "text"
    return "text"


def result_set(columns, rows):
    kinds = [column_kind(rows, i) for i in range(len(columns))]
    meta = struct.pack("<H", len(columns))
    for name, kind in zip(columns, kinds):
        meta += struct.pack("<IH", 0, 1)
        if kind == "int":
            meta += bytes([0x26, 8])
        elif kind == "binary":
            meta += bytes([0xA5]) + struct.pack("<H", 0xFFFF)
        else:
            meta += bytes([0xE7]) + struct.pack("<H", 0xFFFF) + COLLATION
        meta += b_varchar(name)
    out = bytes([0x81]) + meta
    for row in rows:
        out += bytes([0xD1])
        for value, kind in zip(row, kinds):
            if kind == "int":
                out += b"\x00" if value is None else b"\x08" + struct.pack("<q", int(value))
            elif kind == "binary":
                out += plp(value)
            else:
                out += plp(None if value is None else str(value).encode("utf-16-le"))
    return out + done(0xFF, 0x11, len(rows))


def error(number, message, procedure=""):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("standin") + b_varchar(procedure) + struct.pack("<i", 1)
    return token(0xAA, body)


# ---- TDS decoding of RPC parameters -------------------------------------------------------

class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack("<Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.unpack("<I")
            if n == 0:
                return out
            out += self.take(n)


def read_value(r):
    kind = r.unpack("<B")
    if kind in (0x26, 0x68):  # INTN, BITN
        r.take(1)
        n = r.unpack("<B")
        return None if n == 0 else int.from_bytes(r.take(n), "little", signed=True)
    if kind in (0x30, 0x34, 0x38, 0x7F, 0x32):  # fixed INT1, INT2, INT4, INT8, BIT
        return int.from_bytes(r.take({0x30: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x32: 1}[kind]), "little", signed=kind != 0x30)
    if kind in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):  # N/VARCHAR, N/CHAR, VAR/BINARY
        maxlen = r.unpack("<H")
        if kind not in (0xA5, 0xAD):
            r.take(5)
        if maxlen == 0xFFFF:
            data = r.plp()
        else:
            n = r.unpack("<H")
            data = None if n == 0xFFFF else r.take(n)
        if data is None or kind in (0xA5, 0xAD):
            return data
        return data.decode("utf-16-le" if kind in (0xE7, 0xEF) else "latin-1")
    raise ValueError("unsupported parameter type 0x%02x" % kind)


def read_rpc(data):
    r = Reader(data)
    r.take(r.unpack("<I") - 4)  # ALL_HEADERS
    n = r.unpack("<H")
    name = r.take(2 * n).decode("utf-16-le")
    r.take(2)  # option flags
    args = {}
    while r.pos < len(data):
        pname = r.take(2 * r.unpack("<B")).decode("utf-16-le")
        r.take(1)  # status flags
        args[pname.lstrip("@").lower()] = read_value(r)
    return name.split(".")[-1].strip("[]"), args


# ---- the server ---------------------------------------------------------------------------

PACKET_SIZE = 4096


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        message, kind = b"", None
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            message += self.read(length - 8)
            if status & 1:
                return kind, message

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, payload):
        step = PACKET_SIZE - 8
        for i in range(0, max(len(payload), 1), step):
            chunk = payload[i:i + step]
            last = i + step >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 4, 1 if last else 0, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db = self.server.database
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version, encryption not supported, instance, thread id, MARS
                options = [(0, bytes([15, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
                offset, table, data = 5 * len(options) + 1, b"", b""
                for code, value in options:
                    table += struct.pack(">BHH", code, offset + len(data), len(value))
                    data += value
                self.send(table + b"\xff" + data)
            elif kind == 0x10:  # LOGIN7
                ack = bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar("standin") + bytes([15, 0, 0, 0])
                self.send(token(0xAD, ack)
                          + token(0xE3, bytes([1]) + b_varchar("TeamMessenger") + b_varchar("master"))
                          + token(0xE3, bytes([7, 5]) + COLLATION + bytes([0]))
                          + token(0xE3, bytes([4]) + b_varchar(str(PACKET_SIZE)) + b_varchar(str(PACKET_SIZE)))
                          + done(0xFD, 0))
            elif kind == 0x03:  # RPC
                name = ""
                try:
                    name, args = read_rpc(message)
                    out = b"".join(result_set(c, r) for c, r in db.call(name, args))
                    self.send(out + bytes([0x79]) + struct.pack("<i", 0) + done(0xFE, 0))
                except LookupError as e:
                    self.send(error(2812, str(e), name) + done(0xFE, 0x02))
                except Exception as e:
                    self.send(error(50000, "%s: %s" % (type(e).__name__, e), name) + done(0xFE, 0x02))
            elif kind == 0x06:  # attention
                self.send(done(0xFD, 0x20))
            else:
                self.send(error(50000, "only stored procedure calls are supported") + done(0xFD, 0x02))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    schema, db_path, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
    server = Server(("127.0.0.1", port), Handler)
    server.database = Database(schema, db_path)
    print("listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
