/*
 * Tests FirmwareUpdateService and EsphomeOtaClient against two fakes: a local HTTP server serving
 * a manifest and an image, and a fake device playing the device side of the OTA exchange.
 * CheckForUpdateAsync fetches the manifest from ManifestUrl and compares versions. UpdateAsync
 * takes the image, checks its SHA-256 before contacting the device, pushes it through the OTA
 * client, and uses a caller-supplied version function to judge success. The fake device records
 * whether it was contacted and yields the decompressed image, so tests compare it byte for byte
 * with the original.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UsbAirClient.Services;
using Xunit;
using static UsbAirClient.Services.FirmwareUpdateService;

namespace UsbAirClient.Tests;

public class FirmwareUpdateTests
{
    /// <summary>
    /// Uses fixed seed 7, so every run gets the same bytes. The size is 3 × 8192 + 100 = 24676
    /// bytes, more than three 8192-byte blocks.
    /// </summary>
    static readonly byte[] Bin = RandomBin();

    static byte[] RandomBin()
    {
        var b = new byte[3 * 8192 + 100];
        new Random(7).NextBytes(b);
        return b;
    }

    /// <summary>
    /// Serializes a manifest with snake_case keys, with size_bytes set to the length of Bin. url,
    /// sha and minFw may be null to produce missing fields.
    /// </summary>
    static string Manifest(string version, int otaPort, string? url, string? sha, string? minFw = null) =>
        System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = version, ["url"] = url, ["sha256"] = sha,
            ["size_bytes"] = Bin.Length, ["min_compatible_fw"] = minFw, ["ota_port"] = otaPort,
        });

    /// <summary>
    /// Lowercase hex, the form used in the manifests here.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    [Fact]
    public async Task CheckFindsNewerBuild_UpdatePushesItAndConfirmsNewVersion()
    {
        await using var device = new FakeOtaDevice();
        using var http = new FakeHttp();
        http.Files["/fw.bin"] = Bin;
        // Points at this server for the image and at the fake device's port for OTA, with the true
        // hash of Bin.
        http.Files["/latest.json"] = Encoding.UTF8.GetBytes(Manifest("6.5.1", device.Port, http.Url + "fw.bin", Sha(Bin)));
        var svc = new FirmwareUpdateService { ManifestUrl = http.Url + "latest.json" };

        var check = await svc.CheckForUpdateAsync("6.5.0");
        Assert.True(check.UpdateAvailable);
        Assert.Equal("6.5.1", check.Manifest!.Version);

        var stages = new StageRecorder();
        // The version callback reports 6.5.1 only after the fake device has finished receiving, so
        // the update counts as done only if the version is read after the push.
        bool ok = await svc.UpdateAsync("127.0.0.1", check.Manifest, () => device.Received.IsCompletedSuccessfully ? "6.5.1" : "6.5.0", stages);

        Assert.True(ok);
        // The device gunzips what it received, so equality shows Bin was compressed and delivered
        // intact.
        Assert.Equal(Bin, await device.Received);
        Assert.Contains(UpdateStage.Done, stages.Stages);
        Assert.DoesNotContain(UpdateStage.Failed, stages.Stages);
    }

    [Theory]
    [InlineData("same")]
    [InlineData("belowMin")]
    [InlineData("noUrl")]
    [InlineData("noSha")]
    [InlineData("noServer")]
    public async Task CheckBranches(string kind)
    {
        using var http = new FakeHttp();
        string url = http.Url + "fw.bin", sha = Sha(Bin);
        // Each case differs from a valid 6.5.1 manifest in one respect. Port 3232 is never
        // contacted, because only the check runs.
        http.Files["/latest.json"] = Encoding.UTF8.GetBytes(kind switch
        {
            "belowMin" => Manifest("6.5.1", 3232, url, sha, minFw: "6.0.0"),
            "noUrl" => Manifest("6.5.1", 3232, null, sha),
            "noSha" => Manifest("6.5.1", 3232, url, null),
            _ => Manifest("6.5.1", 3232, url, sha),
        });
        var manifestUrl = http.Url + "latest.json";
        // Disposing the server before the check makes the fetch fail, which covers an unreachable
        // manifest.
        if (kind == "noServer") http.Dispose();

        var r = await new FirmwareUpdateService { ManifestUrl = manifestUrl }
            .CheckForUpdateAsync(kind == "belowMin" ? "5.9.9" : "6.5.1");

        switch (kind)
        {
            case "same":
                // Same version: no update, no recovery and no manifest.
                Assert.False(r.UpdateAvailable);
                Assert.False(r.RequiresManualRecovery);
                Assert.Null(r.Manifest);
                break;
            case "belowMin":
                // Below the minimum, no update is offered, but the manifest is still returned with
                // RequiresManualRecovery set.
                Assert.False(r.UpdateAvailable);
                Assert.True(r.RequiresManualRecovery);
                Assert.Equal("6.5.1", r.Manifest?.Version);
                break;
            default:
                // Missing url, missing sha and a failed fetch each return the shared None
                // instance, checked by reference.
                Assert.Same(UpdateCheckResult.None, r);
                break;
        }
    }

    [Fact]
    public async Task ShaMismatch_FailsWithoutContactingDevice()
    {
        await using var device = new FakeOtaDevice();
        using var http = new FakeHttp();
        var bad = (byte[])Bin.Clone();
        // Flipping one bit keeps the length equal to SizeBytes, so the failure has to come from
        // the hash.
        bad[100] ^= 1;
        http.Files["/fw.bin"] = bad;
        var manifest = new FirmwareManifest
        {
            Version = "6.5.1", Url = http.Url + "fw.bin", Sha256 = Sha(Bin), SizeBytes = Bin.Length, OtaPort = device.Port,
        };

        bool ok = await new FirmwareUpdateService().UpdateAsync("127.0.0.1", manifest, () => "6.5.1", null);

        Assert.False(ok);
        // The device never accepted a connection, which shows the hash is checked before any OTA
        // traffic.
        Assert.False(device.Contacted);
    }

    [Theory]
    [InlineData(false, "Couldn't prepare flash")]
    [InlineData(true, "requires an OTA password")]
    public async Task OtaErrors(bool askPassword, string message)
    {
        // PrepareReply 0x81 replaces the device's normal answer to the size. With AskPassword the
        // device stops earlier, after its handshake reply, so that case never reaches the prepare
        // step.
        await using var device = new FakeOtaDevice { AskPassword = askPassword, PrepareReply = 0x81 };
        var ex = await Assert.ThrowsAsync<EsphomeOtaClient.OtaException>(() =>
            new EsphomeOtaClient().PushAsync("127.0.0.1", device.Port, Bin, null, new Progress<double>()));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public async Task OtaTimesOutWhenDeviceGoesSilent()
    {
        // The socket accepts connections but never writes, so the client's first read waits for
        // bytes that never come.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var ex = await Assert.ThrowsAsync<EsphomeOtaClient.OtaException>(() =>
            new EsphomeOtaClient { ReadTimeout = TimeSpan.FromSeconds(1) }
                .PushAsync("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, Bin, null, new Progress<double>())
                .WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("Timed out receiving version", ex.Message);
    }

    /// <summary>
    /// Only the sign is checked. Text after '-' or '+' is ignored, a missing part counts as zero
    /// (6.5 is 6.5.0, below 6.5.1), and parts compare as numbers, so 6.10 is above 6.9.9.
    /// </summary>
    [Theory]
    [InlineData("6.5.1-beta.1", "6.5.1", 0)]
    [InlineData("6.5.0", "6.5+build.3", 0)]
    [InlineData("6.5", "6.5.1", -1)]
    [InlineData("6.10", "6.9.9", 1)]
    public void CompareVersions_IgnoresSuffixesAndPadsWithZero(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(FirmwareUpdateService.CompareVersions(a, b)));

    /// <summary>
    /// Keeps only the stage of each report; the lock covers reports arriving from other threads.
    /// </summary>
    sealed class StageRecorder : IProgress<(UpdateStage, double)>
    {
        public readonly List<UpdateStage> Stages = new();
        public void Report((UpdateStage, double) v) { lock (Stages) Stages.Add(v.Item1); }
    }

    sealed class FakeHttp : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public string Url { get; }

        public FakeHttp()
        {
            // Finds a free port by binding port 0 briefly and releasing it, because HttpListener
            // needs a fixed prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _l.Prefixes.Add(Url);
            _l.Start();
            _ = Serve();
        }

        async Task Serve()
        {
            // Handles requests one at a time. Paths not in Files get 404 with an empty body.
            while (_l.IsListening)
            {
                HttpListenerContext c;
                try { c = await _l.GetContextAsync(); } catch { return; }
                if (Files.TryGetValue(c.Request.Url!.AbsolutePath, out var body))
                {
                    c.Response.ContentLength64 = body.Length;
                    await c.Response.OutputStream.WriteAsync(body);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending GetContextAsync throw, which ends Serve.
        /// </summary>
        public void Dispose() { if (_l.IsListening) _l.Stop(); _l.Close(); }
    }

    // Device side of EsphomeOtaClient.PushAsync: OTA v2, extended protocol, compression.
    sealed class FakeOtaDevice : IAsyncDisposable
    {
        readonly TcpListener _l = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Caps the whole exchange at 30 seconds, so a stalled client cannot hang the test.
        /// </summary>
        readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
        readonly Task<byte[]?> _run;
        public bool AskPassword { get; init; }
        public byte PrepareReply { get; init; } = 0x42;
        public bool Contacted { get; private set; }
        /// <summary>
        /// Completes with the decompressed image, or with null when the exchange stops early on
        /// purpose. An assertion failing inside Play faults it instead.
        /// </summary>
        public Task<byte[]?> Received => _run;
        public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;

        public FakeOtaDevice()
        {
            // The listener starts before Play, so the port is bound when the test reads Port.
            _l.Start();
            _run = Task.Run(Play);
        }

        /// <summary>
        /// Runs the device side in order. It checks the client's 5-byte opening and answers with
        /// two bytes, then reads one byte and replies with three. It reads a zero byte and the
        /// 4-byte big-endian size, then answers the prepare step. It reads a 32-character MD5
        /// string and acknowledges it, then reads the data in 8192-byte blocks, acknowledging each.
        /// Finally it reports whether the MD5 matched, reads one last byte and gunzips the data.
        /// </summary>
        async Task<byte[]?> Play()
        {
            var ct = _cts.Token;
            using var c = await _l.AcceptTcpClientAsync(ct);
            // Set right after accept, so it shows whether the client connected at all.
            Contacted = true;
            var s = c.GetStream();
            async Task<byte[]> Read(int n) { var b = new byte[n]; await s.ReadExactlyAsync(b, ct); return b; }

            Assert.Equal(new byte[] { 0x6C, 0x26, 0xF7, 0x5C, 0x45 }, await Read(5));
            await s.WriteAsync(new byte[] { 0x00, 0x02 }, ct);
            await Read(1);
            // With AskPassword the third byte differs and the device stops here, leaving the
            // client to fail on its own.
            await s.WriteAsync(new byte[] { 0x48, 0x01, (byte)(AskPassword ? 0x01 : 0x41) }, ct);
            if (AskPassword) return null;
            Assert.Equal(0, (await Read(1))[0]);
            var sz = await Read(4);
            // Big-endian, so bytes 00 00 60 64 give 24676. This is the length of the data as sent,
            // which is gunzipped afterwards.
            int size = sz[0] << 24 | sz[1] << 16 | sz[2] << 8 | sz[3];
            await s.WriteAsync(new[] { PrepareReply }, ct);
            if (PrepareReply != 0x42) return null;
            string md5 = Encoding.ASCII.GetString(await Read(32));
            await s.WriteAsync(new byte[] { 0x43 }, ct);
            var data = new byte[size];
            // One acknowledgement per block, and the last block may be shorter: a size of 24676
            // gives three full blocks and one of 100 bytes.
            for (int off = 0; off < size; off += 8192)
            {
                await s.ReadExactlyAsync(data.AsMemory(off, Math.Min(8192, size - off)), ct);
                await s.WriteAsync(new byte[] { 0x47 }, ct);
            }
            // The hash is taken over the bytes as received, before decompression.
            bool md5Ok = md5 == Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
            await s.WriteAsync(md5Ok ? new byte[] { 0x44, 0x45 } : new byte[] { 0x8B }, ct);
            if (!md5Ok) return null;
            await Read(1);
            using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            var image = new MemoryStream();
            await gz.CopyToAsync(image, ct);
            return image.ToArray();
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling and stopping end a Play still waiting on accept or a read. Errors, or a
            // task still running after five seconds, are ignored so disposal does not rethrow
            // them.
            _cts.Cancel();
            _l.Stop();
            try { await _run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
            _cts.Dispose();
        }
    }
}
