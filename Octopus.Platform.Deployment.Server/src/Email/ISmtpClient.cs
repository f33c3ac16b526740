using System.Net.Mail;
using Octopus.Platform.Documents.Model.Smtp;

namespace Octopus.Platform.Deployment.Server.Email
{
    public interface ISmtpClient
    {
        /// <summary>
        /// Sends a message via the configured SMTP settings
        /// </summary>
        void Send(SmtpConfiguration configuration, MailMessage message);
    }
}
