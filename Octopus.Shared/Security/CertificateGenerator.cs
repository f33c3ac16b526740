using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;

namespace Octopus.Shared.Security
{
    /// <summary>
    /// Makes a self-signed certificate with an exportable private key.
    /// </summary>
    public class CertificateGenerator
    {
        public X509Certificate2 GenerateNew(string fullName)
        {
            while (true)
            {
                var key = new RSACryptoServiceProvider(2048);
                var builder = new X509CertificateBuilder(3)
                {
                    SerialNumber = Guid.NewGuid().ToByteArray(),
                    IssuerName = fullName,
                    SubjectName = fullName,
                    NotBefore = DateTime.UtcNow.AddDays(-1),
                    NotAfter = DateTime.UtcNow.AddYears(100),
                    SubjectPublicKey = key,
                    Hash = "SHA256"
                };
                var attributes = new Hashtable { { PKCS9.localKeyId, new ArrayList { new byte[] { 1, 0, 0, 0 } } } };
                var pfx = new PKCS12 { Password = "" };
                pfx.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)), attributes);
                pfx.AddPkcs8ShroudedKeyBag(key, attributes);
                var certificate = new X509Certificate2(pfx.GetBytes(), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                // Mono now and then imports the key bag without its private key: make another.
                if (certificate.HasPrivateKey) return certificate;
            }
        }
    }
}
