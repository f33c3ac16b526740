using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Pipefish.Transport.SecureTcp
{
	public delegate AuthorizationResult ClientCertificateValidation(EndPoint clientEndPoint, X509Certificate2 provided);

	public delegate AuthorizationResult ServerCertificateValidation(X509Certificate2 provided);
}
