using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Streaming;
using Pipefish.Util;
using Pipefish.Transport.SecureTcp.Client;

namespace Pipefish.Transport.SecureTcp.Streaming.Client
{
	public class StreamSender
	{
		#region Public Methods

		public static StreamReceipt Send(
			Stream stream,
			Uri remoteApiRoot,
			X509Certificate2 clientCertificate,
			string remoteServerThumbprint)
		{
			// Build the url
			var url = new Uri(remoteApiRoot + "stream/v1");

			// Create a secure TCP request
			var request = new SecureTcpRequest(Method.Put, url, remoteServerThumbprint, stream);
			request.Headers.ContentType = "application/octet-stream";
			request.Headers["Content-Transfer-Encoding"] = "binary";

			// Send the request
			var client = new SecureTcpClient(clientCertificate);
			var response = client.Send(request);

			// Accept only OK
			if (response.StatusCode != StatusCode.OK)
			{
				// Read the text response
				var answer = response.ReadContentAsText();
				throw new PipefishException((String.Concat("The request failed: ", response.StatusCode, Environment.NewLine, answer)));
			}

			// Read the text response
			var receiptJson = response.ReadContentAsText();

			// Return the correct content as receipt has been accepted
			try
			{
				// Deserialize the message
				var receipt = Json.Deserialize<StreamReceipt>(receiptJson);
				return receipt;
			}
			catch (Exception e)
			{
				throw new Exception("Failed to deserialize message: " + receiptJson, e);
			}
		}

		#endregion
	}
}
