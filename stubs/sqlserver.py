#!/usr/bin/env python3
"""Stand-in for SQL Server: enough TDS for System.Data.SqlClient to run SqlDateConverter, on a SQLite
file whose table ExtendedProperties (name, value) holds the extended properties.
Usage: python3 stubs/sqlserver.py PORT DATABASE_FILE (port 0: a free one; prints the port)"""
import re, socketserver, sqlite3, struct, sys
from datetime import datetime, timedelta

COLLATION = bytes.fromhex('0904d00034')
TRANSACTION = struct.pack('<Q', 1)
STATEMENT = r'\n(?=(?:select|insert|update|delete|declare|create|drop)\b)'
UPDATE_JOIN = r'UPDATE (\w+)\s+SET \1\.(.*?)\s+FROM (\S+) \1\s+INNER JOIN (\S+ \w+) ON (.*?)\s+WHERE (.*)'
PROCEDURES = {'sp_dropextendedproperty': 'DELETE FROM ExtendedProperties WHERE name = @name'}


def varchar(text, width=1):
    return len(text).to_bytes(width, 'little') + text.encode('utf-16le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(count, error=False):
    return struct.pack('<BHHQ', 0xFD, 0x10 | 2 * error, 0, count)


def dateadd(minutes, date):
    return (datetime.fromisoformat(date) + timedelta(minutes=minutes)).isoformat(timespec='milliseconds')


def rpc(data):
    length, = struct.unpack_from('<H', data)
    if length == 0xFFFF:
        procedure, i = struct.unpack_from('<H', data, 2)[0], 6
    else:
        procedure, i = data[2:2 + 2 * length].decode('utf-16le'), 4 + 2 * length
    parameters = {}
    while i < len(data):
        name = data[i + 1:i + 1 + 2 * data[i]].decode('utf-16le')
        i += 2 * data[i] + 3
        width = 4 if data[i - 1] == 0x63 else 2  # NTEXT (a statement over 4000 characters), else NVARCHAR
        i += width + 5  # maximum length, collation
        size = int.from_bytes(data[i:i + width], 'little')
        value, i = data[i + width:i + width + size], i + width + size
        parameters[name[1:] or len(parameters)] = value.decode('utf-16le')
    return procedure, parameters


def result(cursor):
    reply = struct.pack('<BH', 0x81, len(cursor.description))
    for column in cursor.description:
        reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + varchar(column[0])
    for row in cursor:
        reply += b'\xD1'
        for value in row:
            text = str(value).encode('utf-16le')
            reply += b'\xFF\xFF' if value is None else struct.pack('<H', len(text)) + text
    return reply


class Client(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[2], isolation_level=None)
        self.db.create_function('DATEADD', 2, dateadd)
        self.db.execute('CREATE TABLE IF NOT EXISTS ExtendedProperties (name, value)')
        try:
            while (request := self.receive()):
                reply = self.answer(*request)
                self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)
        finally:
            self.db.close()

    def receive(self):
        data = b''
        while len(header := self.rfile.read(8)) == 8:
            kind, status, length = struct.unpack_from('>BBH', header)
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def answer(self, kind, data):
        if kind == 0x12:  # PRELOGIN: a version, and encryption not supported
            return bytes.fromhex('00000b0006' '0100110001' 'ff' '100000000000' '02')
        if kind == 0x10:  # LOGIN7: any login is taken
            loginack = b'\x01' + bytes.fromhex('74000004') + varchar('sqlserver.py') + bytes([16, 0, 0, 0])
            return token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + token(0xAD, loginack) + done(0)
        data = data[struct.unpack_from('<I', data)[0]:]
        try:
            if kind == 0x0E:  # begin, commit or rollback
                request, = struct.unpack_from('<H', data)
                self.db.execute({5: 'BEGIN', 7: 'COMMIT', 8: 'ROLLBACK'}[request])
                change = b'\x08' + TRANSACTION + b'\x00' if request == 5 else b'\x00\x08' + TRANSACTION
                return token(0xE3, bytes([{5: 8, 7: 9, 8: 10}[request]]) + change) + done(0)
            if kind == 0x01:
                return self.run(data.decode('utf-16le'), {})
            procedure, parameters = rpc(data)
            if procedure == 10:  # sp_executesql: the statement, the declarations, then the values
                return self.run(parameters.pop(0), parameters)
            return self.run(PROCEDURES[procedure], parameters)
        except sqlite3.Error as error:
            message = varchar(str(error), 2) + varchar('sqlserver.py') + varchar('')
            return token(0xAA, struct.pack('<iBB', 50000, 1, 16) + message + struct.pack('<i', 1)) + done(0, True)

    def run(self, sql, parameters):
        tables = re.findall(r'DECLARE @(\w+) AS TABLE', sql, re.I)
        sql = re.sub(r'DECLARE @(\w+) AS TABLE', r'CREATE TEMP TABLE \1', sql, flags=re.I)
        for table in tables:
            sql = re.sub('@%s\\b' % table, table, sql)
        sql = re.sub(r'fn_listextendedproperty\(.*?\)', 'ExtendedProperties', sql, flags=re.I)
        sql = re.sub(r'DATEADD\(mi,', 'DATEADD(', sql, flags=re.I)
        reply, count = b'', 0
        for statement in re.split(STATEMENT, sql, flags=re.I):
            statement = re.sub(UPDATE_JOIN, r'UPDATE \3 AS \1 SET \2 FROM \4 WHERE (\6) AND (\5)', statement, flags=re.I | re.S)
            cursor = self.db.execute(statement, parameters)
            count += max(cursor.rowcount, 0)
            reply += result(cursor) if cursor.description else b''
        return reply + done(count)


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Client) as server:
        print(server.server_address[1], flush=True)
        server.serve_forever()
