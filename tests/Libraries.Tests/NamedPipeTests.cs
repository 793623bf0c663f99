/*
 * Checks a named-pipe round trip: with no server the client's send gives null, and once a server
 * runs on the same base path and name it answers an AddRequest with the sum.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using namedpipe;
using Xunit;

namespace Libraries.Tests
{
    public class NamedPipeTests
    {
        public class AddRequest : NamedPipeRequest
        {
            public int A { get; set; }
            public int B { get; set; }
        }

        public class SumReply
        {
            public int Sum { get; set; }
        }

        [Fact]
        public async Task ClientGetsTheServersReplyAndDefaultWithoutServer()
        {
            // The base path is unique to each run, and the finally removes it with everything
            // under it.
            string basePath = Path.Combine(Path.GetTempPath(), "np-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                // No server exists yet for this base path, so the send gives null rather than a
                // reply.
                Assert.Null(await new NamedPipeClient(basePath, 200).SendAsync<SumReply>("calc", new AddRequest()));

                // The handler gives null for any message that is not an AddRequest; for A = 2 and
                // B = 3 it replies Sum = 5.
                var server = new NamedPipeServer(basePath, "calc", message => message is AddRequest add ? new SumReply { Sum = add.A + add.B } : null);
                server.Start();

                var client = new NamedPipeClient(basePath, 3000);
                Assert.Equal(5, (await client.SendAsync<SumReply>("calc", new AddRequest { A = 2, B = 3 })).Sum);
            }
            finally
            {
                Directory.Delete(basePath, true);
            }
        }
    }
}
