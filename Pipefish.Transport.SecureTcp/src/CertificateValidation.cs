/*
 * Defines the callback signature that turns a presented X509 certificate into an authorization
 * result.
 */
using System.Security.Cryptography.X509Certificates;

namespace Pipefish.Transport.SecureTcp
{
    /// <summary>
    /// The callback gets only the certificate, with no other connection context.
    /// </summary>
    public delegate AuthorizationResult CertificateValidation(X509Certificate2 provided);
}
