/*
 * Carries the outcome of a certificate check made through the two validation delegates: either the
 * shared Authorized value or a failure with an optional reason. The struct's default value, like
 * every Failed result, has IsAuthorized false.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Pipefish.Transport.SecureTcp
{
	public delegate AuthorizationResult ClientCertificateValidation(EndPoint clientEndPoint, X509Certificate2 provided);

	public delegate AuthorizationResult ServerCertificateValidation(X509Certificate2 provided);

    public struct AuthorizationResult
    {        
        private readonly bool isAuthorized;
        private readonly string reasonForFailure;

        private AuthorizationResult(bool isAuthorized)
        {
            this.isAuthorized = isAuthorized;
            reasonForFailure = null;
        }

        private AuthorizationResult(string reasonForFailure)
        {
            isAuthorized = false;
            this.reasonForFailure = reasonForFailure;
        }

        /// <summary>
        /// A null reason still gives a failure, with ReasonForFailure null, as it is for
        /// Authorized.
        /// </summary>
        public static AuthorizationResult Failed(string reason = null)
        {
            return new AuthorizationResult(reason);
        }

        public static readonly AuthorizationResult Authorized = new AuthorizationResult(true);

        public bool IsAuthorized
        {
            get { return isAuthorized; }
        }

        public string ReasonForFailure
        {
            get { return reasonForFailure; }
        }
    }
}
