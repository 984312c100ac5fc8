#!/usr/bin/env python3
"""SQL Server stand-in: a small TDS 7.4 listener on localhost for the System.Data.SqlClient of Mono.
Usage: sqlserver.py PORT DATADIR. Each database it holds is the file DATADIR/<db>.mdf.
BACKUP DATABASE <db> TO DISK = <path> WITH INIT [, DIFFERENTIAL] , NAME = <name> writes that file to <path>;
BACKUP LOG [<db>] WITH NO_LOG and DBCC SHRINKDATABASE ([<db>]) succeed for a database it holds; any other statement answers error 102."""
import os, re, shutil, socketserver, struct, sys

DATA = sys.argv[2]


def ucs(text):
    return text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(text)]) + ucs(text)


def done(status=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, 0)


def error(number, message):
    body = struct.pack('<iBBH', number, 1, 16, len(message)) + ucs(message) + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body + done(2)


PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([15, 0, 0, 0, 0, 0]) + b'\x02'  # ENCRYPTION 2: not supported
ACK = b'\x01\x74\x00\x00\x04' + b_varchar('stub') + bytes([15, 0, 0, 0])
COLLATION = bytes([7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0])
LOGIN = struct.pack('<BH', 0xAD, len(ACK)) + ACK + struct.pack('<BH', 0xE3, len(COLLATION)) + COLLATION + done()


def execute(sql, args):
    """Runs one statement; args maps @names (lower case) to the values bound to them."""
    value = lambda token: args.get(token.lower(), token)
    m = re.fullmatch(r"\s*BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(\S+)\s+WITH\s+INIT\s*(,\s*DIFFERENTIAL\s*)?,\s*NAME\s*=\s*\S+?\s*;?\s*", sql, re.I)
    shrink = re.fullmatch(r"\s*(?:BACKUP\s+LOG\s+\[(.*)\]\s+WITH\s+NO_LOG|DBCC\s+SHRINKDATABASE\s*\(\s*\[(.*)\]\s*\))\s*;?\s*", sql, re.I | re.S)
    if not (m or shrink):
        return error(102, "Incorrect syntax near '%s'." % (sql.split() or [''])[0])
    db = value(m.group(1)) if m else (shrink.group(1) or shrink.group(2) or '').replace(']]', ']')
    source = os.path.join(DATA, db + '.mdf')
    if not os.path.isfile(source):
        return error(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % db)
    if shrink:
        return done()
    disk = value(m.group(2))
    if not os.path.isdir(os.path.dirname(disk) or '.'):
        return error(3201, "Cannot open backup device '%s'. Operating system error 3(The system cannot find the path specified.)." % disk)
    shutil.copyfile(source, disk)
    return done()


def rpc_values(body):
    """The parameters of an sp_executesql call: [(name, value)], statement first."""
    pos = struct.unpack_from('<I', body)[0]  # past ALL_HEADERS
    pos += 6 if struct.unpack_from('<H', body, pos)[0] == 0xFFFF else 4 + 2 * body[pos]  # proc id or name, options
    values = []
    while pos < len(body):
        name = body[pos + 1:pos + 1 + 2 * body[pos]].decode('utf-16-le').lower()
        pos += 1 + 2 * body[pos] + 1  # name, status
        if body[pos] != 0xE7:
            raise ValueError('only NVARCHAR parameters are taken')
        size = struct.unpack_from('<H', body, pos + 8)[0]  # past type, max length, collation
        pos += 10
        values.append((name, None if size == 0xFFFF else body[pos:pos + size].decode('utf-16-le')))
        pos += 0 if size == 0xFFFF else size
    return values


def read_message(stream):
    body = b''
    while True:
        head = stream.read(8)
        if len(head) < 8:
            return None, None
        kind, status, length = struct.unpack('>BBH', head[:4])
        body += stream.read(length - 8)
        if status & 1:
            return kind, body


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            kind, body = read_message(self.rfile)
            if kind is None:
                return
            if kind == 0x12:
                reply = PRELOGIN
            elif kind == 0x10:
                reply = LOGIN
            elif kind == 1:  # SQL batch
                reply = execute(body[struct.unpack_from('<I', body)[0]:].decode('utf-16-le'), {})
            elif kind == 3:  # RPC: sp_executesql
                values = rpc_values(body)
                reply = execute(values[0][1], dict(values[2:]))
            else:
                continue
            self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('localhost', int(sys.argv[1])), Handler).serve_forever()
