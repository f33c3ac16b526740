/*
 * Holds a server certificate encrypted with the master key, with its thumbprint and subject name
 * kept in plain form. SetX509Certificate exports and encrypts the certificate, and
 * AsX509Certificate decrypts and imports it again, so both calls need the same encryption. The
 * thumbprint confirms that the import returned the certificate that was stored.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Certificates;
using Octopus.Platform.Security.MasterKey;

namespace Octopus.Platform.Documents.Model.Certificates
{
    public class Certificate : IDocument
    {
        public static string SingletonId = "certificate-global";
        public static string AzureId = "certificate-azure";

        public string Id { get; protected set; }

        public EncryptedBytes CertificateBytes { get; set; }

        public string Thumbprint { get; protected set; }

        public string Name { get; protected set; }

        /// <summary>
        /// Sets the bytes, thumbprint and name together so all three describe the same certificate.
        /// </summary>
        public void SetX509Certificate(X509Certificate2 certificate, IMasterKeyEncryption encryption)
        {
            CertificateBytes = encryption.ToCiphertext(CertificateEncoder.Export(certificate));
            Thumbprint = certificate.Thumbprint;
            Name = certificate.SubjectName.Name;
        }

        public X509Certificate2 AsX509Certificate(IMasterKeyEncryption encryption)
        {
            var cert = CertificateEncoder.Import(Thumbprint, encryption.ToPlaintext(CertificateBytes));
            // Throws instead of handing back a certificate other than the stored one, and the
            // message gives both thumbprints.
            if (cert.Thumbprint != Thumbprint)
                throw new InvalidOperationException($"The certificate returned from the importer has thumbprint {cert.Thumbprint} while the requested thumbprint was {Thumbprint}");

            return cert;
        }
    }
}
