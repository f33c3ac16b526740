using System.Security.Cryptography.X509Certificates;

namespace Octopus.Shared.Security
{
    /// <summary>
    /// A certificate in one of the machine's certificate stores, named by its thumbprint.
    /// </summary>
    public class CertificateReference
    {
        public CertificateReference(X509Certificate2 certificate, string storeName)
        {
            Thumbprint = certificate.Thumbprint;
            SubjectName = certificate.SubjectName.Name;
            StoreName = storeName;
        }

        public string Thumbprint { get; private set; }
        public string SubjectName { get; private set; }
        public string StoreName { get; private set; }
    }
}
