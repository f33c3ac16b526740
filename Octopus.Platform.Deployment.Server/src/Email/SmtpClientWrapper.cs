/*
 * Sends mail through a new SmtpClient built from an SmtpConfiguration on each call, decrypting the
 * stored password with the master-key encryption service. Send gets its client from
 * CreateSmtpClient and disposes it after sending.
 */
using System;
using System.Net;
using System.Net.Mail;
using Octopus.Platform.Documents.Model.Smtp;
using Octopus.Platform.Security.MasterKey;

namespace Octopus.Platform.Deployment.Server.Email
{
    public class SmtpClientWrapper : ISmtpClient
    {
        private readonly IMasterKeyEncryption encryption;

        public SmtpClientWrapper(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public void Send(SmtpConfiguration configuration, MailMessage message)
        {
            using (var client = CreateSmtpClient(configuration))
            {
                client.Send(message);
            }
        }

        public SmtpClient CreateSmtpClient(SmtpConfiguration configuration)
        {
            // A blank host or a port of zero or below fails before any client is built.
            if (string.IsNullOrWhiteSpace(configuration.SmtpHost) || configuration.SmtpPort <= 0)
                throw new InvalidOperationException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

            var client = new SmtpClient(configuration.SmtpHost, configuration.SmtpPort);
            client.EnableSsl = configuration.EnableSsl;
            if (!string.IsNullOrWhiteSpace(configuration.SmtpLogin))
            {
                // Credentials are set only when a login is present; a null stored password becomes
                // an empty password rather than no credential.
                var password = string.Empty;
                if (configuration.SmtpPassword != null)
                    password = encryption.ToPlaintextString(configuration.SmtpPassword);

                client.Credentials = new NetworkCredential(configuration.SmtpLogin, password);
            }
            return client;
        }
    }
}
