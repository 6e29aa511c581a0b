/*
 * Runs DNSCheckerRunner against loopback ports and a blank domain. The ports are one with a
 * listener and one just released. RunAsync passes fixed values besides the domain and port, and it
 * collects each log the runner hands back under a lock.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SelviFen.Scripts.Diagnose;
using Xunit;

public class DNSCheckerRunnerTests
{
    readonly List<DNSCheckLog> _logs = new List<DNSCheckLog>();

    Task<DNSCheckResult> RunAsync(string domain, int port)
    {
        var runner = new DNSCheckerRunner(log => { lock (_logs) _logs.Add(log); });
        return runner.RunAsync(domain, "ping", 2, 500, new[] { port }, 1000, CancellationToken.None);
    }

    [Fact]
    public async Task OpenPortOnLocalhostSucceedsWithNoTrace()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var result = await RunAsync("localhost", ((IPEndPoint)listener.LocalEndpoint).Port);

            Assert.True(result.Succeeded);
            Assert.Contains(result.Connections, c => c.IP == "127.0.0.1" && c.Succeeded);
            // With a successful connection no trace is run, so Pings stays null and LatestTtl
            // keeps -1.
            Assert.Null(result.Pings);
            Assert.Equal(-1, result.LatestTtl);
            // One log must be the JSON form of the result.
            Assert.Contains(_logs, l => l.Message.StartsWith("{") && l.Message.Contains("\"Succeeded\":true"));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task EmptyDomainGivesItsError()
    {
        var result = await RunAsync(" ", 80);
        Assert.Equal("Domain is null or whitespace.", result.Error);
        Assert.Null(result.Connections);
    }

    [Fact]
    public async Task ClosedPortAloneLeadsToATrace()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding port 0 and stopping at once gives a port that was just free and most likely now
        // refuses connections.
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await RunAsync("localhost", closedPort);

        Assert.False(result.Connections.Exists(c => c.Succeeded));
        // Only when every connection fails does the runner trace the route, filling Pings and a
        // TTL of at least 1.
        Assert.NotEmpty(result.Pings);
        Assert.True(result.LatestTtl >= 1);
    }
}
