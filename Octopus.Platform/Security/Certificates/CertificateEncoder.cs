using System.Security.Cryptography.X509Certificates;

namespace Octopus.Platform.Security.Certificates
{
    /// <summary>
    /// Exports a certificate with its private key as PKCS#12 and imports it again; the thumbprint
    /// protects the export, since Mono does not import a PKCS#12 exported without a password.
    /// </summary>
    public static class CertificateEncoder
    {
        public static byte[] Export(X509Certificate2 certificate)
        {
            return certificate.Export(X509ContentType.Pfx, certificate.Thumbprint);
        }

        public static X509Certificate2 Import(string thumbprint, byte[] exported)
        {
            return new X509Certificate2(exported, thumbprint, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
    }
}
