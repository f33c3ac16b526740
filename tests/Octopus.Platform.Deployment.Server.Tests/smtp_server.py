# A local SMTP server for the email test: Python's smtpd with AUTH PLAIN added. It prints the port it
# listens on, then one JSON line per message with the sender, recipients, text and credentials used.
import asyncore, base64, json, smtpd, sys, warnings

warnings.simplefilter("ignore")


class Channel(smtpd.SMTPChannel):
    credentials = None

    def push(self, msg):
        if msg == "250 HELP" and self.extended_smtp:
            super().push("250-AUTH PLAIN")
        super().push(msg)

    def smtp_AUTH(self, arg):
        mechanism, _, response = arg.partition(" ")
        if mechanism.upper() != "PLAIN":
            self.push("504 Unrecognized authentication type")
            return
        _, user, password = base64.b64decode(response).decode().split("\0")
        Channel.credentials = [user, password]
        self.push("235 Authentication successful")


class Server(smtpd.SMTPServer):
    channel_class = Channel

    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        print(json.dumps({"from": mailfrom, "to": rcpttos, "data": data.decode(errors="replace"), "credentials": Channel.credentials}), flush=True)


server = Server(("127.0.0.1", 0), None, decode_data=False)
print("PORT", server.socket.getsockname()[1], flush=True)
asyncore.loop(timeout=1)
