/*
 * Holds the server's single SMTP setup as a document. The constructor sets its Id to the fixed
 * SingletonId, so newly built instances share that one id; the password is kept as EncryptedBytes.
 */
using Octopus.Platform.Model;

namespace Octopus.Platform.Documents.Model.Smtp
{
    public class SmtpConfiguration : IDocument
    {
        public static string SingletonId = "smtpconfiguration";

        public SmtpConfiguration()
        {
            Id = SingletonId;
        }

        public string Id { get; protected set; }
        public string SendEmailFrom { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpLogin { get; set; }
        public EncryptedBytes SmtpPassword { get; set; }
        public bool EnableSsl { get; set; }

        /// <summary>
        /// Shown under the fixed name SMTP.
        /// </summary>
        string IDocument.Name { get { return "SMTP"; } }
    }
}
