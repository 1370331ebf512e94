/*
 * Tests ManagementReadinessProbe.WaitForReadyAsync, which polls a port until a timeout and reports
 * Ready, LastError and Elapsed. One test uses a console stub that counts as ready. The other
 * drives a raw TCP server that only ever serves a "pending" page, and then a closed port, and
 * neither may count as ready.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Setup.Core.Install;

namespace Setup.Tests.Core;

public class ManagementReadinessProbeTests
{
    [Fact]
    public async Task AConsolePageIsReady()
    {
        using var host = new StubServer(new[] { "host", "Web" });
        var result = await new ManagementReadinessProbe().WaitForReadyAsync(host.Port, TimeSpan.FromSeconds(10), null, default);
        Assert.True(result.Ready);
        Assert.Null(result.LastError);
    }

    [Fact]
    public async Task ThePendingStubAndAClosedPortAreNotReady()
    {
        // Port 0 makes the OS pick a free loopback port, which is then read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serving = Task.Run(async () =>
        {
            // The body contains the pending text and is padded to about 5 KB, so cutting it in
            // half leaves a truncated response.
            var body = "<html><body>Application service pending" + new string(' ', 5000) + "</body></html>";
            var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
            // The first answer breaks off halfway, as a restarting service's may.
            var answered = 0;
            // The loop never exits by itself. listener.Stop in the finally block makes the pending
            // accept throw, which ends the task.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                // answered++ == 0 is true only for the first connection, so only that one gets
                // half the bytes and every later one gets the full reply.
                await stream.WriteAsync(answered++ == 0 ? reply.AsMemory(0, reply.Length / 2) : reply);
            }
        });
        try
        {
            var stub = await new ManagementReadinessProbe().WaitForReadyAsync(port, TimeSpan.FromSeconds(3), null, default);
            Assert.False(stub.Ready);
            // Once full replies arrive, the probe recognises the pending page and reports it,
            // rather than the truncated first answer.
            Assert.Contains("pending stub", stub.LastError);
        }
        finally
        {
            listener.Stop();
        }

        // Nothing listens on a free port, so every attempt is refused.
        var closed = await new ManagementReadinessProbe().WaitForReadyAsync(TestSupport.FreePort(), TimeSpan.FromSeconds(3), null, default);
        Assert.False(closed.Ready);
        Assert.Contains("ConnectionRefused", closed.LastError);
        // Refused connections must not stretch the wait far beyond the 3-second timeout.
        Assert.True(closed.Elapsed < TimeSpan.FromSeconds(10));
    }
}
