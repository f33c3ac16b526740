/*
 * Tests stream upload end to end: a file-system stream store in a new temp directory, streaming
 * routes on a router, and a server started for the duration of a using block. It sends 300,000
 * bytes with StreamSender and checks that the receipt's length and the stored file match. It also
 * checks that an empty PUT to "stream/v1" is answered BadRequest.
 */
using System;
using System.IO;
using System.Linq;
using Pipefish.Streaming;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Streaming.Client;
using Pipefish.Transport.SecureTcp.Streaming.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class StreamingTests
    {
        [Fact]
        public void ASentStreamIsStoredAndItsReceiptReadBack()
        {
            var directory = Path.Combine(Path.GetTempPath(), "streams-" + Guid.NewGuid());
            var store = new FileSystemStreamStore(directory);
            var router = new Router();
            new StreamingModule(store).AddRoutes(router);
            Uri root;
            using (Certificates.StartServer(router, out root))
            {
                // i * 7 is cast to byte, which keeps the low eight bits (i = 40 gives 280, stored
                // as 24), so the content varies rather than being uniform.
                var bytes = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

                var receipt = StreamSender.Send(new MemoryStream(bytes), root, Certificates.Client, Certificates.Server.Thumbprint);

                Assert.Equal(bytes.Length, receipt.Length);
                Assert.Equal(bytes, File.ReadAllBytes(store.GetPath(receipt.StreamId)));

                var withoutLength = new SecureTcpRequest(Method.Put, new Uri(root, "stream/v1"), Certificates.Server.Thumbprint, new MemoryStream());
                Assert.Equal(StatusCode.BadRequest, new SecureTcpClient(Certificates.Client).Send(withoutLength).StatusCode);
            }
        }
    }
}
