/*
 * Defines the public callback that handles each request and the internal callback a response uses
 * to write itself.
 */
using System;
using System.IO;
using Pipefish.Diagnostics;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Server
{
	public delegate void ClientHandler(IncomingRequest request, OutgoingResponse response);

	internal delegate void SendResponse(StatusCode statusCode, ResponseHeaders headers, Action<Stream> writeContent);
}
