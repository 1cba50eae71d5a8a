/*
 * Drives the agent's command handlers against real loopback traffic and a per-test temporary
 * folder: packet capture start and stop, credential rotation with rollback, and update staging
 * from a local HTTP server. xUnit builds a new instance for each test, so each test gets its own
 * folder, and Dispose deletes it recursively with every pcap, credential and update file written
 * there. Capture tests read the pcap file size and hash back from the message Stop returns. Update
 * tests point an UpdateStager at PackageServer, which answers every request with the same bytes,
 * and check whether a manifest was written.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvoVan.Agent.Commands;
using CalvoVan.Network.Capture;
using CalvoVan.Network.Divert;
using CalvoVan.Security.Trust;

namespace CalvoVan.Tests.Agent;

public class AgentCommandTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calvovan-agent-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The feed factory ignores its argument, so every feed this service opens uses the given
    /// filter expression. allowFull defaults to false, so a full-packet mode is refused unless a
    /// test asks for it.
    /// </summary>
    private AgentCaptureService Capture(string filter, bool allowFull = false) =>
        new(_folder, _ => CaptureFeedFactory.Create(null, new CaptureFilter { Expression = filter }), allowFullPackets: allowFull);

    // J5: start_capture → loopback packets recorded by the divert stand-in → stop_capture with path, counts and SHA-256.
    [Fact]
    public async Task Capture_RecordsPacketsAndStopReportsPathCountsAndSha256()
    {
        // Binding to port 0 lets the OS pick a free port. The filter built from it matches only
        // the datagrams this test sends.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;
        using var capture = Capture($"udp and udp.DstPort == {port}");

        // Arguments are semicolon-separated key=value pairs. Headers-only mode is what keeps each
        // recorded packet short in the size check below.
        var started = capture.Start("seconds=60;megabytes=1;selected_pcap_mode=headers-only");
        Assert.True(started.Success, started.Message);
        // A second Start while a capture is running must be refused.
        Assert.False(capture.Start("seconds=10").Success);
        using var sender = new UdpClient();
        for (var i = 0; i < 5; i++) await sender.SendAsync(new byte[400], new IPEndPoint(IPAddress.Loopback, port));
        for (var i = 0; i < 5; i++) await receiver.ReceiveAsync();
        await Task.Delay(3000); // the feed hands copies over on its own thread

        var (success, message) = capture.Stop();
        Assert.True(success, message);
        // Expected size: a 24-byte pcap file header plus five records, each a 16-byte record
        // header and 256 captured bytes. The 400-byte datagrams are cut down by headers-only mode:
        // 24 + 5 × 272 = 1384.
        Assert.Contains("(5 packets, " + (24 + 5 * (16 + 256)) + " bytes)", message);
        var path = Directory.GetFiles(_folder, "*.pcap").Single();
        Assert.Contains(path, message);
        // The digest in the message must be the lowercase hex SHA-256 of the whole file as
        // written.
        Assert.Contains(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), message);
        Assert.True(capture.Start("seconds=10").Success); // the next capture may start
    }

    [Fact]
    public async Task Capture_EndsByItsOwnDuration()
    {
        // The filter "false" matches nothing, so the file should hold only its 24-byte header.
        using var capture = Capture("false");
        Assert.True(capture.Start("seconds=1").Success);
        // Polls for up to 30 seconds until the one-second capture stops by itself, without any
        // call to Stop.
        Assert.True(await AgentStartTests.WaitForAsync(() => !capture.IsRunning, 30));
        var (success, message) = capture.Stop();
        Assert.True(success, message);
        Assert.Contains("(0 packets, 24 bytes)", message);
    }

    /// <summary>
    /// The first two rows give a duration that is too long and one that is not a number. The third
    /// asks for full packets while allowFull is false. The last names an unknown mode.
    /// </summary>
    [Theory]
    [InlineData("seconds=301")]
    [InlineData("seconds=ten")]
    [InlineData("selected_pcap_mode=full")]
    [InlineData("selected_pcap_mode=everything")]
    public void Capture_RefusesOutOfRangeArgumentsAndFullPacketsWhenNotAllowed(string arguments)
    {
        using var capture = Capture("true");
        Assert.False(capture.Start(arguments).Success);
        Assert.False(capture.IsRunning);
        // A refused Start must not leave a pcap file behind.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void Capture_AFilterTheDriverRefusesStartsNothing()
    {
        // The expression ends without a value, so the capture driver rejects it when the feed
        // opens.
        using var capture = Capture("udp.DstPort == ");
        var (success, message) = capture.Start("seconds=5");
        Assert.False(success);
        Assert.Contains("could not start", message);
        Assert.False(capture.IsRunning);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    // J6: rotate_credentials stores a new key under the DPAPI stand-in; Rollback restores the previous one.
    [Fact]
    public void Credentials_RotateStoresNewKeyRefusesBadShapeAndRollbackRestores()
    {
        var store = new CredentialStore(Path.Combine(_folder, "credentials.json"));
        const string configured = "configured-key-0123456789", rotated = "rotated-key-ABCDEFGHIJ";
        // A key that is too short, or that contains spaces, is rejected. Until a rotation
        // succeeds, Current returns the configured key it is given.
        Assert.False(store.Rotate("short", configured, DateTimeOffset.UtcNow));
        Assert.False(store.Rotate("has a space in it 0123", configured, DateTimeOffset.UtcNow));
        Assert.Equal(configured, store.Current(configured));

        Assert.True(store.Rotate(rotated, configured, DateTimeOffset.UtcNow));
        Assert.Equal(rotated, store.Current(configured));
        // The rotated key must not appear as plain text in the store's file.
        Assert.DoesNotContain(rotated, File.ReadAllText(Path.Combine(_folder, "credentials.json")));
        Assert.NotNull(store.RotatedAtUtc);

        Assert.True(store.Rollback(DateTimeOffset.UtcNow));
        // Current(null) returns the configured key after Rollback, so the store itself kept the
        // previous key rather than falling back to its argument.
        Assert.Equal(configured, store.Current(null));
        // A second rollback fails because nothing is left to restore.
        Assert.False(store.Rollback(DateTimeOffset.UtcNow));
    }

    // J7: install_update stages a package served on loopback and writes its manifest.
    [Fact]
    public async Task Update_StagesPackageServedOnLoopback()
    {
        var package = Encoding.UTF8.GetBytes(new string('p', 5000));
        await using var server = new PackageServer(package);
        // allowInsecure is needed because PackageServer speaks plain HTTP.
        var stager = new UpdateStager(Path.Combine(_folder, "updates"), allowInsecure: true);
        var sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

        var (success, message) = await stager.StageAsync($"url={server.Url};sha256={sha};version=2.1.0");
        Assert.True(success, message);
        // The manifest records the version and digest, plus the path of the staged copy, whose
        // bytes must equal the served package.
        var manifest = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(stager.ManifestPath))!;
        Assert.Equal("2.1.0", manifest.Version);
        Assert.Equal(sha, manifest.Sha256);
        Assert.Equal(package, File.ReadAllBytes(manifest.PackagePath));

        // With an update key configured, only a package whose version and digest that key signed is staged.
        var (privatePem, publicPem) = Signing.GenerateKeyPair();
        var signedOnly = new UpdateStager(Path.Combine(_folder, "signed"), allowInsecure: true, publicKeyPem: publicPem);
        // Once a public key is configured, an unsigned request is refused and writes no manifest.
        Assert.False((await signedOnly.StageAsync($"url={server.Url};sha256={sha};version=2.1.0")).Success);
        Assert.False(File.Exists(signedOnly.ManifestPath));
        // The signature covers the statement built from the version and the digest, so it binds
        // both values.
        var signature = Signing.Sign(Signing.UpdateStatement("2.1.0", sha), privatePem);
        (success, message) = await signedOnly.StageAsync($"url={server.Url};sha256={sha};version=2.1.0;signature={signature}");
        Assert.True(success, message);
    }

    /// <summary>
    /// Row one sends a digest that does not match the package. Row two forbids plain HTTP. Row
    /// three caps packages at 1000 bytes against a 5000-byte package.
    /// </summary>
    [Theory]
    [InlineData(true, 1_000_000, "wrong-digest")]
    [InlineData(false, 1_000_000, "")]
    [InlineData(true, 1_000, "")]
    public async Task Update_RefusesWrongDigestInsecureUrlAndOversizedPackageLeavingNoManifest(bool allowInsecure, long maxBytes, string digest)
    {
        var package = Encoding.UTF8.GetBytes(new string('p', 5000));
        await using var server = new PackageServer(package);
        var stager = new UpdateStager(Path.Combine(_folder, "updates"), maxBytes: maxBytes, allowInsecure: allowInsecure);
        // Rows with an empty digest argument send the package's real SHA-256. This one is
        // uppercase hex, since it is not lowercased as above.
        var sha = digest == "" ? Convert.ToHexString(SHA256.HashData(package)) : new string('0', 64);

        var (success, message) = await stager.StageAsync($"url={server.Url};sha256={sha}");
        Assert.False(success, message);
        Assert.False(File.Exists(stager.ManifestPath));
    }

    /// <summary>Serves one package over plain HTTP on loopback.</summary>
    private sealed class PackageServer : IAsyncDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Task _serving;

        public PackageServer(byte[] package)
        {
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/agent.msi";
            // Each accepted connection gets one fixed response whatever path was asked for. The
            // response is a 200 whose Content-Length matches the package, followed by the package
            // bytes. Disposing the client closes the connection.
            _serving = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    // Reads request lines until the blank line that ends the headers, or until the
                    // stream ends; the request itself is ignored.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {package.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(package);
                }
            });
        }

        public string Url { get; }

        public async ValueTask DisposeAsync()
        {
            // Stopping the listener makes the pending accept throw, which ends the serving loop.
            // WhenAny waits for that end without rethrowing the exception.
            _listener.Stop();
            await Task.WhenAny(_serving);
        }
    }
}
