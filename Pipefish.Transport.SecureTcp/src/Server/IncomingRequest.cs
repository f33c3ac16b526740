/*
 * Immutable snapshot of one received request, handed to route handlers. It carries where the
 * request came from, its method, URL, headers and body stream, plus the authorization outcome and
 * the thumbprint of the client certificate. The exchange module compares ClientThumbprint with the
 * thumbprint registered for the sender's space and reads its JSON body from Content.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
	using System;
	using System.IO;
	using System.Net;

	public class IncomingRequest
	{
		private readonly EndPoint clientEndPoint;
		private readonly Method method;
		private readonly Uri rawUrl;
		private readonly AuthorizationResult authorizationResult;
		private readonly string clientThumbprint;
		private readonly RequestHeaders headers;
		private readonly Stream content;

		/// <summary>
		/// Stores the arguments as given, with no null checks.
		/// </summary>
		public IncomingRequest(
			EndPoint clientEndPoint,
			Method method,
			Uri rawUrl,
			AuthorizationResult authorizationResult,
			string clientThumbprint,
			RequestHeaders headers,
			Stream content)
		{
			this.clientEndPoint = clientEndPoint;
			this.method = method;
			this.rawUrl = rawUrl;
			this.authorizationResult = authorizationResult;
			this.clientThumbprint = clientThumbprint;
			this.headers = headers;
			this.content = content;
		}

		public Method Method
		{
			get { return this.method; }
		}

		public Uri RawUrl
		{
			get { return this.rawUrl; }
		}

		public string ClientThumbprint
		{
			get { return this.clientThumbprint; }
		}

		public RequestHeaders Headers
		{
			get { return this.headers; }
		}

		/// <summary>
		/// Returns the stream passed to the constructor; reading it consumes the body, as the
		/// exchange module does.
		/// </summary>
		public Stream Content
		{
			get { return this.content; }
		}

		public bool IsAuthorized
		{
			get
			{
				// Delegates to the stored authorization result.
				return this.authorizationResult.IsAuthorized;
			}
		}

		public AuthorizationResult AuthorizationResult
		{
			get { return this.authorizationResult; }
		}

		public EndPoint ClientEndPoint
		{
			get { return this.clientEndPoint; }
		}
	}

}
