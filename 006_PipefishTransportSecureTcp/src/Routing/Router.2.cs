using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Transport.SecureTcp.Util;
using Pipefish.Util;
using Bd = System.Diagnostics;

namespace Pipefish.Transport.SecureTcp.Routing
{
	public delegate void RouteHandler(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response);

	public delegate Intervention ErrorHandler(IncomingRequest request, Exception exception, OutgoingResponse response);
}
