# Stands in for the SMTP server MailService (MailKit) sends to: an aiosmtpd handler that keeps each received mail
# as <folder>/<time>-<n>.eml (raw message, with X-Stub-Mail-From / X-Stub-Rcpt-To headers on top) for tests to read.
# Run: PYTHONPATH=stubs /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:9125 -c smtp_sink.FileSink /tmp/mail
# (no TLS, no AUTH: set the mail settings to Security=None, RequireAuthentication=false). Needs python3-aiosmtpd.
import itertools, os, time


class FileSink:
    def __init__(self, folder='.run/mail'):
        self.folder, self.n = folder, itertools.count(1)
        os.makedirs(folder, exist_ok=True)

    @classmethod
    def from_cli(cls, parser, *args):
        return cls(*args)

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.folder, f'{time.strftime("%Y%m%dT%H%M%S")}-{next(self.n):04}.eml')
        head = f'X-Stub-Mail-From: {envelope.mail_from}\r\nX-Stub-Rcpt-To: {", ".join(envelope.rcpt_tos)}\r\n'.encode()
        with open(name + '.part', 'wb') as f:
            f.write(head + envelope.original_content)
        os.replace(name + '.part', name)
        return '250 Message accepted for delivery'
