/*
 * Runs the mail wrapper and the encrypted attachment commands against real counterparts: a Python
 * SMTP server started from the test output folder, and the in-memory store of a Scenario. The mail
 * test gives the wrapper a password encrypted with the scenario's key. It then reads what the
 * server received from the server's standard output, one line per message, and checks sender,
 * recipient, body and the decrypted login. The attachment test writes through the encrypting
 * command, reads the raw stored bytes to show the text is hidden, then reads back through the
 * decrypting command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Text;
using Octopus.Platform.Deployment.Server.Email;
using Octopus.Platform.Deployment.Server.Security.MasterKey;
using Octopus.Platform.Documents.Model.Smtp;
using Xunit;

namespace Octopus.Platform.Deployment.Server.Tests
{
    public class EmailTests
    {
        [Fact]
        public void SendDeliversToTheConfiguredServerWithTheDecryptedPassword()
        {
            using (var scenario = new Scenario())
            {
                var server = Process.Start(new ProcessStartInfo("python3", "smtp_server.py")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                try
                {
                    // The server's first output line must carry the port as its second
                    // space-separated word; a line such as "port 2525" gives 2525, and a one-word
                    // line throws before anything is sent.
                    var port = int.Parse(server.StandardOutput.ReadLine().Split(' ')[1]);
                    var configuration = new SmtpConfiguration
                    {
                        SmtpHost = "127.0.0.1",
                        SmtpPort = port,
                        SmtpLogin = "mailer",
                        SmtpPassword = scenario.Encryption.StringToCiphertext("mail-pw")
                    };

                    new SmtpClientWrapper(scenario.Encryption).Send(configuration, new MailMessage("octopus@example.com", "ops@example.com", "Deployed", "Release 1.1 is out"));

                    // ReadLine blocks until the server prints the received message, so a message
                    // that never arrives hangs the test rather than failing an assert.
                    var received = server.StandardOutput.ReadLine();
                    Assert.Contains("\"from\": \"octopus@example.com\"", received);
                    Assert.Contains("ops@example.com", received);
                    Assert.Contains("Release 1.1 is out", received);
                    Assert.Contains("\"credentials\": [\"mailer\", \"mail-pw\"]", received);
                }
                finally
                {
                    // Killing in finally keeps a failed assert from leaving the Python process
                    // running.
                    server.Kill();
                }

                // A configuration with only a host and a message with no sender or recipient must
                // make Send throw InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new SmtpClientWrapper(scenario.Encryption).Send(new SmtpConfiguration { SmtpHost = "localhost" }, new MailMessage()));
            }
        }
    }

    public class EncryptedAttachmentTests
    {
        [Fact]
        public void AttachmentsAreStoredEncryptedAndReadBackInPlaintext()
        {
            using (var scenario = new Scenario())
            {
                var commands = scenario.Store.DatabaseCommands;
                var plaintext = Encoding.UTF8.GetBytes("deployment log: all good");

                commands.PutEncryptedAttachment(scenario.Encryption, "logs/1", new MemoryStream(plaintext));

                var stored = new MemoryStream();
                // GetAttachment returns the bytes as stored, so the plaintext phrase being absent
                // shows they were encrypted on the way in.
                commands.GetAttachment("logs/1").Data().CopyTo(stored);
                Assert.DoesNotContain("all good", Encoding.UTF8.GetString(stored.ToArray()));
                var read = new MemoryStream();
                commands.GetEncryptedAttachment(scenario.Encryption, "logs/1").Data().CopyTo(read);
                Assert.Equal(plaintext, read.ToArray());
                // A key that was never written gives null, not an exception.
                Assert.Null(commands.GetEncryptedAttachment(scenario.Encryption, "logs/2"));
            }
        }
    }
}
