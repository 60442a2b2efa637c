#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server, which cannot be had here: speaks the part of TDS that SqlClient uses for
# SqlClass's commands, on 127.0.0.1, and keeps each database as one SQLite file in FOLDER.
# Usage: python3 stubs/sqlserver.py PORT USER PASSWORD FOLDER
import os, re, socketserver, sqlite3, struct, sys

PORT, USER, PASSWORD, FOLDER = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
NAME = r"\[((?:[^\]]|\]\])*)\]"


def baglan(name):
    return sqlite3.connect(os.path.join(FOLDER, name + ".db"), isolation_level=None)


def bvar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def usvar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done(status=0, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


def error(number, text):
    body = struct.pack("<iBB", number, 1, 16) + usvar(text) + bvar("STUB") + bvar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body + done(2)


def result(cur):
    out = struct.pack("<BH", 0x81, len(cur.description))
    for column in cur.description:
        out += struct.pack("<IHBHIB", 0, 1, 0xE7, 8000, 0x0409, 0) + bvar(column[0])
    n = 0
    for row in cur:
        out += b"\xd1"
        for v in row:
            v = None if v is None else str(v).encode("utf-16-le")
            out += b"\xff\xff" if v is None else struct.pack("<H", len(v)) + v
        n += 1
    return out + done(0x10, n)


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        self.master = self.db = baglan("master")
        try:
            while True:
                kind, data = self.read()
                if kind == 0x12:
                    self.send(b"\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff" + bytes([16, 0, 0, 0, 0, 0]) + b"\x02")
                elif kind == 0x10:
                    self.send(self.login(data))
                elif kind == 0x01:
                    self.send(self.run(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le")))
        except EOFError:
            pass

    def read(self):
        data = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.recv(8)[:4])
            data += self.recv(length - 8)
            if status & 1:
                return kind, data

    def recv(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def send(self, data):
        for i in range(0, len(data), 4000):
            part = data[i:i + 4000]
            self.request.sendall(struct.pack(">BBHHBB", 4, i + 4000 >= len(data), len(part) + 8, 0, 1, 0) + part)

    def login(self, p):
        def field(at):
            offset, length = struct.unpack_from("<HH", p, at)
            return p[offset:offset + 2 * length]
        user = field(40).decode("utf-16-le")
        password = bytes((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 15) << 4 for b in field(44)).decode("utf-16-le")
        if (user, password) != (USER, PASSWORD):
            return error(18456, "Login failed for user '%s'." % user)
        body = b"\x01\x74\x00\x00\x04" + bvar("Microsoft SQL Server") + bytes([16, 0, 0, 0])
        return struct.pack("<BH", 0xAD, len(body)) + body + done()

    def exists(self, name):
        return self.master.execute("SELECT 1 FROM sysdatabases WHERE name = ?", (name,)).fetchone()

    def run(self, sql):
        use = re.match(r"\s*USE\s+" + NAME + r"(.*)", sql, re.S | re.I)
        if use:
            name, sql = use[1].replace("]]", "]"), use[2]
            if not self.exists(name):
                return error(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
            self.db = baglan(name)
        create = re.fullmatch(r"\s*CREATE\s+DATABASE\s+" + NAME + r"\s*", sql, re.I)
        if create:
            name = create[1].replace("]]", "]")
            if self.exists(name):
                return error(1801, "Database '%s' already exists. Choose a different database name." % name)
            self.master.execute("INSERT INTO sysdatabases VALUES (?)", (name,))
            return done()
        if not sql.strip() or re.match(r"\s*SET\s", sql, re.I):
            return done()
        db = self.master if re.search(r"master\.\.", sql, re.I) else self.db
        try:
            cur = db.execute(re.sub(r"master\.\.", "", sql, flags=re.I))
        except sqlite3.Error as e:
            return error(50000, str(e))
        return result(cur) if cur.description else done(0x10, max(cur.rowcount, 0))


os.makedirs(FOLDER, exist_ok=True)
with baglan("master") as master:
    master.execute("CREATE TABLE IF NOT EXISTS sysdatabases (name PRIMARY KEY)")
    master.execute("INSERT OR IGNORE INTO sysdatabases VALUES ('master')")
socketserver.ThreadingTCPServer.allow_reuse_address = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler)
print("listening on 127.0.0.1:%d" % PORT, flush=True)
server.serve_forever()
