namespace Pipefish.Transport.SecureTcp
{
	using Pipefish.Diagnostics;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Security;
	using System.Text;

	internal static class ProtocolParser
	{
		private const string NewLine = "\r\n";

		// A prelude is a request or status line and a few short headers; a longer one is refused.
		private const int MaxPreludeLength = 64 * 1024;

		/// <summary>
		/// Gets the accepted protocols.
		/// </summary>
		/// <value>
		/// The accepted protocols.
		/// </value>
		public static IEnumerable<string> AcceptedProtocols
		{
			get { return new[] { "HTTP/1.0", "HTTP/1.1", "OCTO/1.0" }; }
		}

		/// <summary>
		/// Gets the default protocol.
		/// </summary>
		/// <value>
		/// The default protocol.
		/// </value>
		public static string DefaultProtocol
		{
			get { return "HTTP/1.0"; }
		}

		/// <summary>
		/// Formats a request send.
		/// </summary>
		/// <param name="requestStream">The request stream.</param>
		/// <param name="method">The method.</param>
		/// <param name="uri">The URI.</param>
		/// <param name="headers">The headers.</param>
		/// <param name="protocol">The protocol.</param>
		/// <exception cref="System.ArgumentNullException">
		/// requestStream
		/// or
		/// uri
		/// or
		/// headers
		/// or
		/// protocol
		/// </exception>
		public static void FormatRequest(SslStream requestStream, Method method, Uri uri, RequestHeaders headers, string protocol)
		{
			if (requestStream == null)
				throw new ArgumentNullException("requestStream");
			if (uri == null)
				throw new ArgumentNullException("uri");
			if (headers == null)
				throw new ArgumentNullException("headers");
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			StringBuilder prelude = new StringBuilder(50);

			prelude.AppendFormat("{0} {1} {2}{3}", method.ToString().ToUpper(), uri.PathAndQuery, protocol, NewLine);

			foreach (KeyValuePair<string, string> header in headers)
			{
				prelude.AppendFormat("{0}: {1}{2}", header.Key, header.Value, NewLine);
			}

			prelude.Append(NewLine);

			byte[] buffer = Encoding.UTF8.GetBytes(prelude.ToString());

			requestStream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Parses the request.
		/// </summary>
		/// <param name="clientStream">The client stream.</param>
		/// <param name="method">The method.</param>
		/// <param name="uri">The URI.</param>
		/// <param name="headers">The headers.</param>
		/// <param name="protocol">The protocol.</param>
		/// <exception cref="System.ArgumentNullException">clientStream</exception>
		/// <exception cref="System.Net.ProtocolViolationException">
		/// At least one request line is required
		/// or
		/// Request line should have three parts
		/// or
		/// Unrecognised method
		/// or
		/// Invalid request URI
		/// or
		/// Unsupported protocol
		/// </exception>
		public static void ParseRequest(Stream clientStream, out Method method, out Uri uri, out RequestHeaders headers, out string protocol)
		{
			if (clientStream == null)
				throw new ArgumentNullException("clientStream");

			string prelude = ReadPrelude(clientStream);

			string[] lines = prelude.Split(new[] { NewLine }, StringSplitOptions.RemoveEmptyEntries);

			if (lines.Length < 1)
				throw new ProtocolViolationException("At least one request line is required");

			string firstLine = lines[0];
			string[] firstLineParts = firstLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (firstLineParts.Length != 3)
				throw new ProtocolViolationException("Request line should have three parts");

			if (!Enum.TryParse(firstLineParts[0], true, out method))
				throw new ProtocolViolationException("Unrecognised method");

			if (!Uri.TryCreate(firstLineParts[1], UriKind.RelativeOrAbsolute, out uri))
				throw new ProtocolViolationException("Invalid request URI");

			protocol = firstLineParts[2];

			if (!AcceptedProtocols.Contains(protocol))
				throw new ProtocolViolationException("Unsupported protocol");

			headers = new RequestHeaders();
			ParseHeaders(headers, lines.Skip(1));
		}

		private static void ParseHeaders(HeaderDictionary headers, IEnumerable<string> headerLines)
		{
			int headerDivider;
			string headerName, headerValue;

			foreach (string line in headerLines)
			{
				headerDivider = line.IndexOf(": ", StringComparison.Ordinal);

				if (headerDivider < 0)
					throw new ProtocolViolationException("Header is malformed");

				headerName = line.Substring(0, headerDivider);

				if (string.IsNullOrWhiteSpace(headerName) || !headerName.All(c => char.IsLetter(c) || c == '-'))
					throw new ProtocolViolationException("Header name is malformed");

				if (headers.ContainsKey(headerName))
					throw new ProtocolViolationException("Header already specified");

				headerValue = null;

				if (headerDivider < line.Length - 2)
					headerValue = line.Substring(headerDivider + 2);

				headers.Add(headerName, headerValue);
			}
		}

		private static string ReadPrelude(Stream clientStream)
		{
			byte[] terminator = Encoding.UTF8.GetBytes("\r\n\r\n");
			int byteMatchCount = 0;

			MemoryStream ms = new MemoryStream(100);

			for (int i = clientStream.ReadByte(); i != -1; i = clientStream.ReadByte())
			{
				byte b = (byte)i;

				ms.WriteByte(b);

				if (ms.Length > MaxPreludeLength)
					break;

				if (b == terminator[byteMatchCount])
				{
					byteMatchCount++;

					if (byteMatchCount == terminator.Length)
					{
						return Encoding.UTF8.GetString(ms.ToArray());
					}
				}
				else
				{
					byteMatchCount = 0;
				}
			}

			try
			{
				string receivedText = Encoding.UTF8.GetString(ms.ToArray());

				if (receivedText.Length > 1024)
					receivedText = receivedText.Substring(0, 1024);

				Log.DebugFormat("Read an invalid prelude, first 1024 chars:{0}{1}", Environment.NewLine, receivedText);
			}
			catch
			{
			}

			throw new ProtocolViolationException("Request syntax was invalid");
		}

		/// <summary>
		/// Formats the response for sending on the stream.
		/// </summary>
		/// <param name="clientStream">The client stream.</param>
		/// <param name="statusCode">The status code.</param>
		/// <param name="headers">The headers.</param>
		/// <param name="protocol">The protocol.</param>
		/// <exception cref="System.ArgumentNullException">
		/// clientStream
		/// or
		/// headers
		/// or
		/// protocol
		/// </exception>
		public static void FormatResponse(Stream clientStream, StatusCode statusCode, ResponseHeaders headers, string protocol)
		{
			if (clientStream == null)
				throw new ArgumentNullException("clientStream");
			if (headers == null)
				throw new ArgumentNullException("headers");
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			StringBuilder sb = new StringBuilder(100);
			sb.AppendFormat("{0} {1} {2}{3}"
				, protocol
				, (int)statusCode
				, statusCode
				, NewLine);

			foreach (KeyValuePair<string, string> header in headers)
			{
				sb.AppendFormat("{0}: {1}{2}", header.Key, header.Value, NewLine);
			}

			sb.Append(NewLine);

			string responseText = sb.ToString();

			byte[] buffer = Encoding.UTF8.GetBytes(responseText);
			clientStream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Parses the response.
		/// </summary>
		/// <param name="responseStream">The response stream.</param>
		/// <param name="statusCode">The status code.</param>
		/// <param name="statusText">The status text.</param>
		/// <param name="headers">The headers.</param>
		/// <param name="protocol">The protocol.</param>
		/// <exception cref="System.ArgumentNullException">responseStream</exception>
		/// <exception cref="System.Net.ProtocolViolationException">
		/// At least one response line is required
		/// or
		/// Malformed status line
		/// or
		/// Invalid status code
		/// </exception>
		public static void ParseResponse(SslStream responseStream, out StatusCode statusCode, out string statusText, out ResponseHeaders headers, out string protocol)
		{
			if (responseStream == null)
				throw new ArgumentNullException("responseStream");

			string prelude = ReadPrelude(responseStream);
			string[] lines = prelude.Split(new[] { NewLine }, StringSplitOptions.RemoveEmptyEntries);

			if (lines.Length < 1)
				throw new ProtocolViolationException("At least one response line is required");

			string firstLine = lines[0];
			string[] firstLineParts = firstLine.Split(' ');

			if (firstLineParts.Length < 3)
				throw new ProtocolViolationException("Malformed status line");

			protocol = firstLineParts[0];

			if (!int.TryParse(firstLineParts[1], out int statusCodeValue))
				throw new ProtocolViolationException("Invalid status code");

			statusCode = (StatusCode)statusCodeValue;

			statusText = string.Join(" ", firstLineParts.Skip(2));

			headers = new ResponseHeaders();
			ParseHeaders(headers, lines.Skip(1));
		}
	}
}
