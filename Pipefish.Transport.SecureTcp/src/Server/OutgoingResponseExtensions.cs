/*
 * Helpers that send a whole text body in a single Send call. SendText encodes the content as
 * UTF-8, sets the type, status and length, and writes the bytes. The other helpers are
 * fixed-message or JSON shortcuts over SendText.
 */
using System;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Server
{
	public static class OutgoingResponseExtensions
	{
		public static void SendText(this OutgoingResponse response, string content, StatusCode statusCode = StatusCode.OK, string contentType = "text/plain")
		{
			if (response == null)
				throw new ArgumentNullException("response");
			if (content == null)
				throw new ArgumentNullException("content");

			response.Headers.ContentType = contentType;
			response.StatusCode = statusCode;
			byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(content);
			// The length is the UTF-8 byte count, not the character count: "é" is one character
			// but two bytes.
			response.Headers.ContentLength = messageBytes.LongLength;
			response.Send(s => s.Write(messageBytes, 0, messageBytes.Length));
		}

		public static void SendJson(this OutgoingResponse response, object content, StatusCode statusCode = StatusCode.OK)
		{
			response.SendText(
				content: Json.Serialize(content),
				statusCode: statusCode,
				contentType: "application/json");
		}

		public static void NotFound(this OutgoingResponse response)
		{
			response.SendText(
				content: "The resource was not found on this server.",
				statusCode: StatusCode.NotFound);
		}

		/// <summary>
		/// The exchange module sends this when the client thumbprint does not match the registered
		/// one.
		/// </summary>
		public static void Unauthorized(this OutgoingResponse response)
		{
			response.SendText(
				content: "You are not authorized to access this resource.",
				statusCode: StatusCode.Unauthorized);
		}

		/// <summary>
		/// A null text throws ArgumentNullException from SendText; the exchange module uses this
		/// for an unknown subscriber space.
		/// </summary>
		public static void BadRequest(this OutgoingResponse response, string text)
		{
			response.SendText(
				content: text,
				statusCode: StatusCode.BadRequest);
		}
	}
}
