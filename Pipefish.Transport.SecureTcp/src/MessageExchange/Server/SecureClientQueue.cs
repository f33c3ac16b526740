/*
 * Per-space record kept by the distributor: the client certificate thumbprint it expects, the
 * message buffer for that space, and mutable connection status fields.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
	using System;

	internal class SecureClientQueue
	{
		private readonly string clientThumbprint;
		private readonly ClientBuffer buffer;

		public SecureClientQueue(string clientThumbprint, ClientBuffer buffer)
		{
			if (clientThumbprint == null)
				throw new ArgumentNullException("clientThumbprint");
			if (buffer == null)
				throw new ArgumentNullException("buffer");

			this.clientThumbprint = clientThumbprint;
			this.buffer = buffer;
		}

		public string ClientThumbprint
		{
			get { return this.clientThumbprint; }
		}

		/// <summary>
		/// Both are null until Confirm or a ConnectionFailed call sets them; TryGetConnectionStatus
		/// compares them.
		/// </summary>
		public DateTimeOffset? LastSuccessfulConnectionAttempt { get; set; }
		public DateTimeOffset? LastFailedConnectionAttempt { get; set; }

		public Exception LastError { get; set; }

		public string StatusMessage { get; set; }

		public ClientBuffer Buffer
		{
			get { return this.buffer; }
		}
	}
}
