#!/usr/bin/env python3
"""Stand-in for a Connection voice mail server, to try and test MessageArchiverCli against.

One process with three faces, bound to 127.0.0.1 unless --host says otherwise:
  database (port 20532): the requests of the stand-in client library in stubs/Connection; the
      program's Informix SQL runs on SQLite ("db:table" names another database, fn_tolower).
  IMAP (port 143): the minimal IMAP4rev1 that MailKit needs; a proxy login (the admin's login
      and password, authorization id = an alias) opens that alias's messages as INBOX.
  CUMI (port 443, HTTPS with a self-signed certificate made at start by openssl): Basic auth,
      /vmrest/messages/<id>?userobjectid=<user> as XML, .../attachments/0 as the voice attachment.
The data folder holds one SQL file per database (unitydirdb.sql, one per mailstore database), run
over the table definitions below, and messages/<messageobjectid>.eml. Python 3 standard library only.
"""
import argparse, base64, email, email.utils, glob, os, re, socketserver, sqlite3, ssl, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape as xml_escape

DIRECTORY_TABLES = """
CREATE TABLE vw_subscriber (objectid TEXT PRIMARY KEY, alias TEXT NOT NULL);
CREATE TABLE vw_mailboxstoremap (objectid TEXT PRIMARY KEY, databasename TEXT NOT NULL);
CREATE TABLE vw_mailboxmap (mailboxid TEXT PRIMARY KEY, userobjectid TEXT NOT NULL, mailboxstoreobjectid TEXT NOT NULL);
"""
MAILSTORE_TABLES = """
CREATE TABLE vw_mailbox (mailboxobjectid TEXT PRIMARY KEY);
CREATE TABLE vw_folder (folderobjectid TEXT PRIMARY KEY, mailboxobjectid TEXT NOT NULL, name TEXT NOT NULL);
CREATE TABLE vw_message (messageobjectid TEXT PRIMARY KEY, mailboxobjectid TEXT NOT NULL, folderobjectid TEXT NOT NULL,
  uid INTEGER NOT NULL, creationtime TEXT NOT NULL, arrivaltime TEXT NOT NULL, bytesize INTEGER NOT NULL,
  deleted INTEGER NOT NULL DEFAULT 0, read INTEGER NOT NULL DEFAULT 0, type INTEGER NOT NULL DEFAULT 2);
"""


class Data:
    """The data folder, its SQL files made into SQLite databases in a temporary folder."""

    def __init__(self, folder, login, password):
        self.folder, self.login, self.password = folder, login, password
        self.databases = {}
        work = tempfile.mkdtemp()
        for path in sorted(glob.glob(os.path.join(folder, '*.sql'))):
            name = os.path.splitext(os.path.basename(path))[0].lower()
            self.databases[name] = os.path.join(work, name + '.db3')
            with sqlite3.connect(self.databases[name]) as con, open(path, encoding='utf-8') as sql:
                con.executescript((DIRECTORY_TABLES if name == 'unitydirdb' else MAILSTORE_TABLES) + sql.read())

    def connect(self):
        """A connection with every database attached by name, unitydirdb active."""
        con = sqlite3.connect(':memory:')
        con.row_factory = sqlite3.Row
        con.create_function('fn_tolower', 1, lambda s: None if s is None else s.lower())
        for name, path in self.databases.items():
            con.execute(f'ATTACH DATABASE ? AS "{name}"', (path,))
        self.use(con, 'unitydirdb')
        return con

    def use(self, con, name):
        """Makes the tables of the named database answer to their bare names, as temporary views."""
        name = name.lower()
        if name not in self.databases:
            raise ValueError('no database named ' + name)
        for row in con.execute("select name from temp.sqlite_master where type='view'").fetchall():
            con.execute(f'DROP VIEW temp."{row[0]}"')
        for row in con.execute(f"select name from \"{name}\".sqlite_master where type='table'").fetchall():
            con.execute(f'CREATE TEMP VIEW "{row[0]}" AS SELECT * FROM "{name}"."{row[0]}"')

    def messages(self, alias=None, userobjectid=None):
        """The rows of a user's messages by uid, or None when there is no such user."""
        con = self.connect()
        user = con.execute(
            'select s.databasename, m.mailboxid from unitydirdb.vw_subscriber u '
            'join unitydirdb.vw_mailboxmap m on m.userobjectid = u.objectid '
            'join unitydirdb.vw_mailboxstoremap s on s.objectid = m.mailboxstoreobjectid '
            'where lower(u.alias) = lower(?) or u.objectid = ?', (alias, userobjectid)).fetchone()
        if user is None or user[0].lower() not in self.databases:
            return None
        return con.execute(f'select * from "{user[0].lower()}".vw_message where mailboxobjectid = ? order by uid',
                           (user[1],)).fetchall()

    def eml(self, messageobjectid):
        with open(os.path.join(self.folder, 'messages', messageobjectid + '.eml'), 'rb') as f:
            return f.read()


def escape(value):
    if value is None:
        return '\\N'
    return str(value).replace('\\', '\\\\').replace('\t', '\\t').replace('\n', '\\n').replace('\r', '\\r')


def unescape(value):
    if value == '\\N':
        return None
    return re.sub(r'\\(.)', lambda m: {'t': '\t', 'n': '\n', 'r': '\r'}.get(m.group(1), m.group(1)), value)


class DatabaseFace(socketserver.StreamRequestHandler):
    """LOGIN <login> <password>, USE <database>, QUERY <sql> <value>...: tab separated lines.
    An answer is COLS and ROW lines for a query, then OK, or ERR <reason>."""

    def send(self, *fields):
        self.wfile.write(('\t'.join(escape(f) for f in fields) + '\n').encode('utf-8'))

    def handle(self):
        con = None
        for line in self.rfile:
            fields = [unescape(f) for f in line.decode('utf-8').rstrip('\r\n').split('\t')]
            try:
                if fields[0] == 'LOGIN':
                    if fields[1:] != [DATA.login, DATA.password]:
                        self.send('ERR', 'login refused')
                        return
                    con = DATA.connect()
                elif con is None:
                    raise PermissionError('log in first')
                elif fields[0] == 'USE':
                    DATA.use(con, fields[1])
                elif fields[0] == 'QUERY':
                    cursor = con.execute(re.sub(r'(\w+):\s*(\w+)', r'\1.\2', fields[1]), fields[2:])
                    self.send('COLS', *[d[0] for d in cursor.description])
                    for row in cursor:
                        self.send('ROW', *row)
                else:
                    raise ValueError('unknown request ' + fields[0])
                self.send('OK')
            except Exception as e:
                self.send('ERR', str(e))


def in_set(uid, spec, top):
    """Whether uid lies in an IMAP sequence set such as 3,5:7 or 1:*."""
    for part in spec.split(','):
        low, _, high = part.partition(':')
        low = top if low == '*' else int(low)
        high = low if not high else top if high == '*' else int(high)
        if min(low, high) <= uid <= max(low, high):
            return True
    return False


class ImapFace(socketserver.StreamRequestHandler):
    def out(self, text):
        self.wfile.write(text.encode('utf-8') + b'\r\n')

    def handle(self):
        self.messages = None
        self.out('* OK [CAPABILITY IMAP4rev1 AUTH=PLAIN] Connection stand-in ready')
        for line in self.rfile:
            tag, _, rest = line.decode('utf-8').rstrip('\r\n').partition(' ')
            command, _, args = rest.partition(' ')
            command = command.upper()
            if command == 'UID':
                command, _, args = args.partition(' ')
                command = 'UID_' + command.upper()
            handler = getattr(self, 'do_' + command, None)
            if handler is None:
                self.out(tag + ' BAD unknown command')
            elif handler(tag, args) is False:
                return

    def do_CAPABILITY(self, tag, args):
        self.out('* CAPABILITY IMAP4rev1 AUTH=PLAIN')
        self.out(tag + ' OK CAPABILITY completed')

    def do_NOOP(self, tag, args):
        self.out(tag + ' OK NOOP completed')

    def do_LOGOUT(self, tag, args):
        self.out('* BYE logging out')
        self.out(tag + ' OK LOGOUT completed')
        return False

    def do_AUTHENTICATE(self, tag, args):
        mechanism, _, response = args.partition(' ')
        if mechanism.upper() != 'PLAIN':
            self.out(tag + ' NO only PLAIN is offered')
            return
        if not response:
            self.out('+ ')
            response = self.rfile.readline().decode('ascii').strip()
        try:
            authzid, authcid, password = base64.b64decode(response).decode('utf-8').split('\0')
        except ValueError:
            self.out(tag + ' BAD malformed PLAIN response')
            return
        self.messages = DATA.messages(alias=authzid) if authzid else []
        if (authcid, password) != (DATA.login, DATA.password) or self.messages is None:
            self.messages = None
            self.out(tag + ' NO [AUTHENTICATIONFAILED] authentication failed')
            return
        self.out(tag + ' OK AUTHENTICATE completed')

    def do_LIST(self, tag, args):
        if args.endswith('""'):
            self.out('* LIST (\\Noselect) "/" ""')
        elif self.messages is not None and ('INBOX' in args.upper() or '*' in args):
            self.out('* LIST (\\HasNoChildren) "/" INBOX')
        self.out(tag + ' OK LIST completed')

    def do_EXAMINE(self, tag, args):
        if self.messages is None or args.strip('"').upper() != 'INBOX':
            self.out(tag + ' NO no such mailbox')
            return
        self.out('* FLAGS (\\Seen \\Deleted)')
        self.out(f'* {len(self.messages)} EXISTS')
        self.out('* 0 RECENT')
        self.out('* OK [UIDVALIDITY 1] UIDs valid')
        self.out(f'* OK [UIDNEXT {max([m["uid"] for m in self.messages], default=0) + 1}] next UID')
        self.out(tag + ' OK [READ-ONLY] EXAMINE completed')

    do_SELECT = do_EXAMINE

    def do_CLOSE(self, tag, args):
        self.out(tag + ' OK CLOSE completed')

    def do_UID_FETCH(self, tag, args):
        spec, _, items = args.partition(' ')
        items = items.upper()
        top = max([m['uid'] for m in self.messages or []], default=0)
        for number, message in enumerate(self.messages or [], 1):
            if not in_set(message['uid'], spec, top):
                continue
            body = DATA.eml(message['messageobjectid'])
            parts = [f'UID {message["uid"]}']
            if 'FLAGS' in items:
                flags = ['\\Seen'] * message['read'] + ['\\Deleted'] * message['deleted']
                parts.append(f'FLAGS ({" ".join(flags)})')
            if 'RFC822.SIZE' in items:
                parts.append(f'RFC822.SIZE {len(body)}')
            if 'BODY[]' in items or 'BODY.PEEK[]' in items:
                parts.append(f'BODY[] {{{len(body)}}}')
                self.wfile.write(f'* {number} FETCH ({" ".join(parts)}\r\n'.encode('utf-8') + body + b')\r\n')
            else:
                self.out(f'* {number} FETCH ({" ".join(parts)})')
        self.out(tag + ' OK UID FETCH completed')


class CumiFace(BaseHTTPRequestHandler):
    def do_GET(self):
        expected = base64.b64encode(f'{DATA.login}:{DATA.password}'.encode('utf-8')).decode('ascii')
        if self.headers.get('Authorization') != 'Basic ' + expected:
            return self.answer(401, b'', 'text/plain', [('WWW-Authenticate', 'Basic realm="vmrest"')])
        url = urlparse(self.path)
        if url.path == '/vmrest/version':
            return self.answer(200, b'<VersionInfo><version>stand-in</version></VersionInfo>')
        match = re.fullmatch(r'/vmrest/messages/([^/]+)(/attachments/0)?', url.path)
        user = parse_qs(url.query).get('userobjectid', [''])[0]
        rows = DATA.messages(userobjectid=user) if match else None
        row = next((r for r in rows or [] if r['messageobjectid'] == match.group(1)), None)
        if row is None:
            return self.answer(404, b'<ErrorDetails><message>not found</message></ErrorDetails>')
        message = email.message_from_bytes(DATA.eml(row['messageobjectid']))
        if match.group(2):
            voice = next((p for p in message.walk() if p.get_content_maintype() == 'audio'), None)
            if voice is None:
                return self.answer(404, b'<ErrorDetails><message>no attachment</message></ErrorDetails>')
            return self.answer(200, voice.get_payload(decode=True), voice.get_content_type())
        sender = email.utils.parseaddr(message.get('From', ''))[1]
        fields = {
            'MsgId': row['messageobjectid'], 'Subject': message.get('Subject', ''), 'SenderSmtpAddress': sender,
            'CallerAni': sender.split('@')[0], 'ArrivalTime': row['arrivaltime'].replace(' ', 'T') + 'Z',
            'Read': bool(row['read']), 'Urgent': message.get('Importance', '').lower() == 'high',
            'Private': message.get('Sensitivity', '').lower() == 'private',
            'Secure': message.get_content_type() in ('multipart/signed', 'application/pkcs7-mime'),
            'AttachmentCount': sum(1 for p in message.walk() if p.get_content_maintype() == 'audio'),
            'Rfc822MessageId': message.get('Message-ID', '')}
        xml = ''.join(f'<{k}>{xml_escape(str(v).lower() if isinstance(v, bool) else str(v))}</{k}>' for k, v in fields.items())
        self.answer(200, f'<Message>{xml}</Message>'.encode('utf-8'))

    def answer(self, status, body, content_type='application/xml', headers=()):
        self.send_response(status)
        for header in [('Content-Type', content_type), ('Content-Length', str(len(body)))] + list(headers):
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


def main():
    global DATA
    parser = argparse.ArgumentParser(description='Stand-in Connection server for MessageArchiverCli.')
    parser.add_argument('data', help='data folder: unitydirdb.sql, one SQL file per mailstore, messages/')
    parser.add_argument('--login', required=True, help='the admin login')
    parser.add_argument('--password', required=True, help="the admin's password")
    parser.add_argument('--host', default='127.0.0.1', help='address to bind (default 127.0.0.1)')
    args = parser.parse_args()
    DATA = Data(args.data, args.login, args.password)

    work = tempfile.mkdtemp()
    cert, key = os.path.join(work, 'cert.pem'), os.path.join(work, 'key.pem')
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=' + args.host,
                    '-keyout', key, '-out', cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)

    for server_class in (socketserver.ThreadingTCPServer, ThreadingHTTPServer):
        server_class.allow_reuse_address = server_class.daemon_threads = True
    cumi = ThreadingHTTPServer((args.host, 443), CumiFace)
    cumi.socket = context.wrap_socket(cumi.socket, server_side=True)
    servers = [socketserver.ThreadingTCPServer((args.host, 20532), DatabaseFace),
               socketserver.ThreadingTCPServer((args.host, 143), ImapFace), cumi]
    for server in servers[:-1]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f'Connection stand-in listening on {args.host}: database 20532, IMAP 143, CUMI 443', flush=True)
    cumi.serve_forever()


if __name__ == '__main__':
    main()
