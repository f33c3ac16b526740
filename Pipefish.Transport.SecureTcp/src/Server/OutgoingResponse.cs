/*
 * Collects the status and headers for one reply, then passes them with a content writer to the
 * transport's send callback.
 */
using System;
using System.IO;

namespace Pipefish.Transport.SecureTcp.Server
{
	public class OutgoingResponse
	{
		#region Fields

		private readonly SendResponse sendResponse;

		private readonly ResponseHeaders headers;

		#endregion

		#region Construction

		internal OutgoingResponse(SendResponse sendResponse)
		{
			if (sendResponse == null)
				throw new ArgumentNullException("sendResponse");

			this.sendResponse = sendResponse;
			this.headers = new ResponseHeaders();
			// The status defaults to OK, so a handler that only calls Send replies 200.
			this.StatusCode = StatusCode.OK;
		}

		#endregion

		#region Public Interface

		public StatusCode StatusCode { get; set; }

		public ResponseHeaders Headers
		{
			get { return this.headers; }
		}

		public void Send(Action<Stream> writeContent)
		{
			if (writeContent == null)
				throw new ArgumentNullException("writeContent");

			// The server's callback throws on a second call, and it buffers the content to measure
			// it when ContentLength is unset.
			this.sendResponse(StatusCode, Headers, writeContent);
		}

		#endregion
	}
}
