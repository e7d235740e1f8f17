/*
 * Tests ServerTarget.Probe, once against StatusStub on a loopback listener and once against a port
 * where nothing listens.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServerTargetTests
{
    [Fact]
    public async Task ProbeReadsTheStandInServersStatus()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task serving = Task.Run(() => StatusStub.Serve(listener, 12));
        try
        {
            ServerTarget target = new ServerTarget("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            ServerStatus status = await target.Probe(CancellationToken.None);
            Assert.Equal(774, status.Version.Protocol);
            Assert.Equal(0, status.Players.Online);
            // The max player count comes from the 12 passed to StatusStub.Serve.
            Assert.Equal(12, status.Players.Max);
        }
        finally { listener.Stop(); }
        // Stopping the listener in finally keeps a failed probe from leaving Serve waiting;
        // awaiting serving then surfaces any error it threw.
        await serving;
    }

    [Fact]
    public async Task ProbeGivesNullWhereNothingListens()
    {
        ServerTarget target = new ServerTarget("127.0.0.1", FolderServer.FreePort());
        // Probe gives null, not an exception, when nothing accepts the connection.
        Assert.Null(await target.Probe(CancellationToken.None));
    }
}
