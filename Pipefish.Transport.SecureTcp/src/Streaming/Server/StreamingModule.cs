/*
 * Accepts uploaded streams on a PUT route, stores them and replies with the store's receipt as
 * JSON. Only authorized clients that presented a certificate may upload, and the body length must
 * be declared up front. The receipt's byte length is set before sending, so the server writes the
 * body straight to the client without buffering it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Util;
using Pipefish.Streaming;

namespace Pipefish.Transport.SecureTcp.Streaming.Server
{
	public class StreamingModule : IRouteModule
	{
		#region Fields

		private readonly IStreamStore streamStore;

		#endregion

		#region Construction

		public StreamingModule(IStreamStore streamStore)
		{
			this.streamStore = streamStore;
		}

		#endregion

		#region Implementation of IRouteModule

		public void AddRoutes(Router router)
		{
			router.Add(Method.Put, "/stream/v1", this.ReceiveStream, false);
		}

		#endregion

		#region Private Methods

		private void ReceiveStream(IncomingRequest request, IDictionary<string,string> parameters, OutgoingResponse response)
		{
			// The server fills the thumbprint only when the client sent a certificate, so this
			// also turns away connections that sent none.
			if (!request.IsAuthorized || String.IsNullOrEmpty(request.ClientThumbprint))
			{
				response.Unauthorized();
				return;
			}

			// Content length must be provided so we can do size checks
			if (!request.Headers.ContentLength.HasValue)
			{
				response.BadRequest("No content length was specified");
				return;
			}

			// Write the stream
			var receipt = streamStore.Write(request.Content, request.Headers.ContentLength.Value);

			// Serialize the receipt
			var receiptJson = Json.Serialize(receipt);

			// Send the response
			response.StatusCode = StatusCode.OK;
			response.Headers.ContentType = "application/json; charset=utf-8";
			// This equals the bytes written below because UTF8Encoding(false) emits no byte-order
			// mark, so the declared length and the body agree.
			response.Headers.ContentLength = System.Text.Encoding.UTF8.GetByteCount(receiptJson);
			response.Send(stream =>
			{
				// Use a stream writer so UTF8
				var sw = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
				sw.Write(receiptJson);
				sw.Flush();
				stream.Flush();
			});
		}

		#endregion
	}
}
