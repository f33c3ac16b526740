using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Pipefish.Diagnostics;

namespace Pipefish.Transport.SecureTcp.Server
{
	public class SecureTcpServer : IDisposable
	{
		#region Fields

		private readonly IPEndPoint endPoint;
		private readonly ClientCertificateValidation validateCertificate;
		private readonly ClientHandler handleClient;
		private readonly X509Certificate2 serverCertificate;

		private volatile bool isStopped;
		private volatile TcpListener listener;

		#endregion

		#region Native Interop

		[Flags]
		private enum HANDLE_FLAGS : int
		{
			INHERIT = 1,
			PROTECT_FROM_CLOSE = 2
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetHandleInformation(IntPtr hObject, HANDLE_FLAGS dwMask, HANDLE_FLAGS dwFlags);

		#endregion

		#region Construction

		public SecureTcpServer(
			IPEndPoint endPoint,
			X509Certificate2 serverCertificate,
			ClientCertificateValidation validateCertificate,
			ClientHandler handleClient)
		{
			if (endPoint == null)
				throw new ArgumentNullException("endPoint");

			if (serverCertificate == null)
				throw new ArgumentNullException("serverCertificate");

			if (validateCertificate == null)
				throw new ArgumentNullException("validateCertificate");

			if (handleClient == null)
				throw new ArgumentNullException("handleClient");

			this.endPoint = endPoint;
			this.serverCertificate = serverCertificate;
			this.validateCertificate = validateCertificate;
			this.handleClient = handleClient;

			EnsureCertificateIsValidForListening(serverCertificate);
		}

		#endregion

		#region Public Methods

		public void Start()
		{
			// Start listening
			this.listener = new TcpListener(this.endPoint);
			this.listener.Server.ReceiveTimeout = this.listener.Server.SendTimeout = (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
			this.listener.Start();

			// Make sure the TcpListener socket is not inherited when the system decides to execute
			// a process with this process' file handles.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				SetHandleInformation(this.listener.Server.Handle, HANDLE_FLAGS.INHERIT, 0);

			// Start the accept process
			Accept();
		}

		#endregion

		#region Internal Methods

		private void Accept()
		{
			// If stopping, don't accept
			if (isStopped)
				return;

			// Listen for a particular client
			listener.BeginAcceptTcpClient(r =>
			{
				try
				{
					// If stopping, don't accept
					if (isStopped)
						return;

					TcpClient tcpClient = null;
					try
					{
						tcpClient = listener.EndAcceptTcpClient(r);
					}
					finally
					{
						// Make sure we accept the next request
						Accept();
					}

					Log.Debug("Accepted TCP client " + tcpClient.Client.RemoteEndPoint);

					// Handle the authentication success
					ExecuteRequest(tcpClient);
				}
				catch (Exception e)
				{
					Log.Error(e, "TCP client error");
				}
			}, null);
		}

		private void ExecuteRequest(TcpClient client)
		{
			AuthorizationResult authorizationResult = default(AuthorizationResult);
			string clientThumbprint = null;
			RemoteCertificateValidationCallback validateRemoteCertificate = (sender, clientCertificate, chain, sslPolicyErrors) =>
			{
				// If not certificate was provided, then don't bother to validate it
				if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
					return true;

				var certificate = new X509Certificate2(clientCertificate);
				clientThumbprint = certificate.Thumbprint;

				// Validate
				authorizationResult = this.validateCertificate(client.Client.RemoteEndPoint, certificate);
				return true;
			};

			try
			{
				// Handle authentication exceptions
				try
				{
					// Get the Stream
					using (var clientStream = client.GetStream())
					using (SslStream ssl = new SslStream(clientStream, false, validateRemoteCertificate))
					{
						// Authenticate as server
						ssl.AuthenticateAsServer(this.serverCertificate, true, SslProtocols.Tls12, false);

						// We can now apply the appropriate protocol
						ApplyProtocol(authorizationResult, client.Client.RemoteEndPoint, clientThumbprint, ssl);
					}
				}
				catch (AuthenticationException authenticationException)
				{
					// Log authentication issues
					Log.Error(authenticationException, "Client failed authentication");
				}
				catch (Exception e)
				{
					Log.Error(e, "Unhandled error when processing request from client");
				}
			}
			finally
			{
				client.Close();
			}
		}

		private void ApplyProtocol(
			AuthorizationResult authorizationResult,
			EndPoint clientEndPoint,
			string clientThumbprint,
			Stream clientStream)
		{
			var protocol = ProtocolParser.DefaultProtocol;

			if (clientStream == null)
				throw new ArgumentNullException("clientStream");

			// Protocol level exceptions
			try
			{
				// Parse the request
				Method method;
				Uri url;
				RequestHeaders headers;
				ProtocolParser.ParseRequest(clientStream, out method, out url, out headers, out protocol);

				// Create an incoming request
				var request = new IncomingRequest(clientEndPoint, method, url, authorizationResult, clientThumbprint, headers, clientStream);

				// Create an outgoing response
				var responseSent = false;
				var response = new OutgoingResponse(
					(statusCode, responseHeaders, writeContent) =>
					{
						if (responseHeaders == null)
							throw new ArgumentNullException("h");

						if (writeContent == null)
							throw new ArgumentNullException("wb");

						// Response can not be sent twice
						if (responseSent)
							throw new InvalidOperationException("The response has been sent");

						responseSent = true;
						responseHeaders["Date"] = DateTime.UtcNow.ToString("R");

						// Prepare the content buffer if this answer has content
						var writeResponseContent = writeContent;
						if (!responseHeaders.ContentLength.HasValue)
						{
							// Put the data in the MemoryStream in order to calculate the Content-Length
							var memoryStream = new MemoryStream();
							writeContent(memoryStream);

							// Set the discovered Content-Length
							responseHeaders.ContentLength = memoryStream.Length;
							memoryStream.Position = 0;

							// Override the function so we use the memory stream
							writeResponseContent = memoryStream.CopyTo;
						}

						ProtocolParser.FormatResponse(clientStream, statusCode, responseHeaders, protocol);
						writeResponseContent(clientStream);
					});

				// Send the request to the client code
				this.handleClient(request, response);

				// If the response has not been sent
				if (!responseSent)
				{
					// Send one
					response.Send(stream => { });
				}
			}
			catch (ProtocolViolationException e)
			{
				// Log these
				Log.Error(e, "Invalid request");

				// This is a bad request
				var headers = new ResponseHeaders { ContentType = "text/plain" };
				ProtocolParser.FormatResponse(clientStream, StatusCode.BadRequest, headers, protocol);
				var content = System.Text.Encoding.UTF8.GetBytes(e.Message);
				clientStream.Write(content, 0, content.Length);
			}
			catch (Exception e)
			{
				// Log these
				Log.Error(e, "Failed applying protocol");

				// And inform the client of the malfunction.
				var headers = new ResponseHeaders { ContentLength = 0 };
				ProtocolParser.FormatResponse(clientStream, StatusCode.InternalServerError, headers, protocol);
			}
		}

		#endregion

		#region Private Methods

		private static void EnsureCertificateIsValidForListening(X509Certificate2 certificate)
		{
			if (certificate == null)
				throw new ArgumentException("No certificate was provided.");

			if (!certificate.HasPrivateKey)
				throw new ArgumentException("The X509 certificate provided does not have a private key, and so it cannot be used for listening.");
		}

		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			// Mark as stopping
			isStopped = true;

			// If the listener is present
			var tcpListener = listener;
			if (tcpListener != null)
			{
				// Stop it
				tcpListener.Stop();
			}
		}

		#endregion
	}
}
