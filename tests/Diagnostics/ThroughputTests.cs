/*
 * Tests the throughput measurement over loopback and its pass/fail rules. The first test runs a
 * real server in both directions, then checks refusal of a wrong secret, refusal of a secret that
 * is too short, and a hand-made peer that stalls until the caller cancels. The second checks which
 * rule names a pair verdict reports and which peers are due for a new measurement.
 */
using System.Net;
using System.Net.Sockets;
using CalvoVan.Diagnostics.Throughput;

namespace CalvoVan.Tests.Diagnostics;

public class ThroughputTests
{
    [Fact]
    public async Task J16_Throughput_MeasuresBothWaysOverLoopbackAndRefusesWrongSecret()
    {
        // Port 0 lets the OS choose a free port, which is read back through server.Port.
        using var server = new ThroughputServer(IPAddress.Loopback, 0, "pair-secret");
        server.Start();
        foreach (var direction in new[] { ThroughputDirection.Upload, ThroughputDirection.Download })
        {
            // The message explains a failed run and is shown by the assertion if the result is
            // empty or zero.
            var (result, message) = await ThroughputClient.RunAsync("127.0.0.1", server.Port, "pair-secret", direction, 1);
            Assert.True(result is { Bytes: > 0, Mbps: > 0 }, message);
            Assert.Equal(direction, result.Direction);
        }

        var refused = await ThroughputClient.RunAsync("127.0.0.1", server.Port, "wrong-secret", ThroughputDirection.Upload, 1);
        Assert.Null(refused.Result);
        Assert.Equal("El servidor rechazó la medición (autenticación inválida o cliente duplicado).", refused.Message);
        // The server's rejection counter may lag behind the client's answer, so the test spins up
        // to ten seconds for it to reach one.
        Assert.True(SpinWait.SpinUntil(() => server.RejectedAuth == 1, 10_000));
        // The secret "short" is refused when the server is constructed.
        Assert.Throws<ArgumentException>(() => new ThroughputServer(IPAddress.Loopback, 0, "short"));

        // A server that takes the upload but never reports its count: the measurement ends when cancelled.
        using var stalling = new TcpListener(IPAddress.Loopback, 0);
        stalling.Start();
        // The peer reads a 58-byte opening from the client and answers one byte. It then swallows
        // the uploaded data and never writes anything back.
        _ = Task.Run(async () =>
        {
            using var peer = await stalling.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            await stream.ReadExactlyAsync(new byte[58]);
            await stream.WriteAsync(new byte[] { 1 });
            await stream.CopyToAsync(Stream.Null);
            await Task.Delay(60_000);
        });
        // Cancelling after three seconds must end the run. The outer 30-second WaitAsync makes the
        // test fail instead of hang if it does not.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var stalled = await ThroughputClient.RunAsync("127.0.0.1", ((IPEndPoint)stalling.LocalEndpoint).Port, "pair-secret",
            ThroughputDirection.Upload, 1, cancel.Token).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("La medición se canceló.", stalled.Message);
    }

    [Fact]
    public void PairVerdict_NamesEachBrokenRuleAndPicksDuePeers()
    {
        // Each rule name embeds its measured value: 50% loss, 400 ms latency, the throughput error
        // given as refused, and an upload rate under the 10 Mbps minimum.
        var peer = new PeerSpec { Name = "branch", Host = "127.0.0.1", MinMbps = 10 };
        var slow = new ThroughputResult(ThroughputDirection.Upload, 1_000_000, 1, 0);
        Assert.Equal(["loss_50pct", "latency_400ms", "throughput_failed", "upload_8mbps"],
            PairVerdict.Violations(peer, new PairMeasurement("branch", 400, 50, slow, null, "refused")));
        // A default peer sets no limits, so with no ping result only the failed ping is reported.
        Assert.Equal(["ping_failed"], PairVerdict.Violations(new PeerSpec(), new PairMeasurement("branch", null, null, slow, null, null)));

        // A peer is due when it was never measured or its last run is older than its interval: new
        // and stale (20 min against 15) are due, recent (5 min) is not. The peer with an empty
        // host and the one with a zero interval are skipped.
        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        PeerSpec Peer(string name, string host = "h", int interval = 15) => new() { Name = name, Host = host, IntervalMinutes = interval };
        var due = PairVerdict.Due(
            [Peer("new"), Peer("recent"), Peer("stale"), Peer("nohost", ""), Peer("zero", interval: 0)],
            new Dictionary<string, DateTimeOffset> { ["recent"] = now.AddMinutes(-5), ["stale"] = now.AddMinutes(-20), ["zero"] = now.AddSeconds(-30) },
            now);
        Assert.Equal(["new", "stale"], due.Select(p => p.Name));
    }
}
