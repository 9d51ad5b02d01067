#!/usr/bin/env python3
"""Stand-in for SQL Server: answers Mono's SqlClient over TDS 7.4 on loopback and runs its SQL on an SQLite file.
Only what DownloadControlLibrary sends: PRELOGIN, LOGIN7 and sp_executesql RPCs with NVARCHAR and INT parameters.
Usage: sqlserver.py DBFILE [PORT]; DBFILE is made from schema.sql when it does not exist."""
import os, socket, sqlite3, struct, sys, threading

COLL = b'\x09\x04\xd0\x00\x34'
top = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def uni(s, size='B'):
	return struct.pack('<' + size, len(s)) + s.encode('utf-16le')


def done(status, count=0):
	return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def token(t, body):
	return bytes([t]) + struct.pack('<H', len(body)) + body


def recv(s, n):
	b = b''
	while len(b) < n:
		c = s.recv(n - len(b))
		if not c:
			raise EOFError
		b += c
	return b


def read(s):
	data = b''
	while True:
		typ, status, size = struct.unpack('>BBH', recv(s, 8)[:4])
		data += recv(s, size - 8)
		if status & 1:
			return typ, data


def send(s, data):
	for i in range(0, len(data), 4088):
		part = data[i:i + 4088]
		last = i + 4088 >= len(data)
		s.sendall(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)


def prelogin():
	opts = [(0, b'\x10\x00\x00\x00\x00\x00'), (1, b'\x02')]
	head, body, off = b'', b'', 5 * len(opts) + 1
	for k, v in opts:
		head += struct.pack('>BHH', k, off + len(body), len(v))
		body += v
	return head + b'\xff' + body


def login():
	ack = b'\x01\x74\x00\x00\x04' + uni('sqlserver.py') + b'\x01\x00\x00\x00'
	return token(0xe3, b'\x07\x05' + COLL + b'\x00') + token(0xad, ack) + done(0)


def params(d):
	p = struct.unpack_from('<I', d)[0]
	n = struct.unpack_from('<H', d, p)[0]
	p += 6 if n == 0xffff else 4 + 2 * n
	out = []
	while p < len(d):
		name = d[p + 1:p + 1 + 2 * d[p]].decode('utf-16le')
		p += 2 + 2 * d[p]
		t = d[p]
		if t == 0x26:
			size = d[p + 2]
			v = int.from_bytes(d[p + 3:p + 3 + size], 'little', signed=True) if size else None
			p += 3 + size
		elif t == 0xe7:
			size = struct.unpack_from('<H', d, p + 8)[0]
			v = None if size == 0xffff else d[p + 10:p + 10 + size].decode('utf-16le')
			p += 10 + (0 if size == 0xffff else size)
		else:
			raise ValueError('parameter type 0x%02x is not handled' % t)
		out.append((name, v))
	return out


def column(values):
	return int if all(v is None or isinstance(v, int) for v in values) and any(v is not None for v in values) else str


def value(kind, v):
	if kind is int:
		return b'\x00' if v is None else b'\x04' + struct.pack('<i', v)
	if v is None:
		return b'\xff\xff'
	b = str(v).encode('utf-16le')
	return struct.pack('<H', len(b)) + b


def rpc(db, d):
	ps = params(d)
	cur = db.execute(ps[0][1], {n[1:]: v for n, v in ps[2:]})
	if not cur.description:
		return done(0x10, cur.rowcount)
	rows = cur.fetchall()
	kinds = [column([r[i] for r in rows]) for i in range(len(cur.description))]
	meta = struct.pack('<H', len(kinds))
	for kind, desc in zip(kinds, cur.description):
		meta += b'\x00\x00\x00\x00\x01\x00' + (b'\x26\x04' if kind is int else b'\xe7\x40\x1f' + COLL) + uni(desc[0])
	out = b'\x81' + meta
	for r in rows:
		out += b'\xd1' + b''.join(value(k, v) for k, v in zip(kinds, r))
	return out + done(0x10, len(rows))


def error(e):
	msg = uni(str(e), 'H') + uni('sqlserver.py') + uni('') + struct.pack('<i', 1)
	return token(0xaa, struct.pack('<iBB', 50000, 1, 16) + msg) + done(2)


def serve(s, path):
	db = sqlite3.connect(path, isolation_level=None)
	with s:
		while True:
			try:
				typ, d = read(s)
			except (EOFError, OSError):
				return
			if typ == 0x12:
				send(s, prelogin())
			elif typ == 0x10:
				send(s, login())
			elif typ == 3:
				try:
					send(s, rpc(db, d))
				except (sqlite3.Error, ValueError) as e:
					send(s, error(e))


def main():
	path = sys.argv[1]
	if not os.path.exists(path):
		db = sqlite3.connect(path)
		db.executescript(open(os.path.join(top, 'schema.sql')).read())
		db.commit()
		db.close()
	srv = socket.create_server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 1433))
	while True:
		c, _ = srv.accept()
		threading.Thread(target=serve, args=(c, path), daemon=True).start()


if __name__ == '__main__':
	main()
