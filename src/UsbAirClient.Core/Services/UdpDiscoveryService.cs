/*
 * Discovers hubs with a single UDP probe, sent by default to the limited broadcast address, and
 * collects replies for two seconds. Each reply that parses as a JSON object becomes a UsbIpServer
 * marked Online and is raised through ServerDiscovered. Its IP address is taken from the sender,
 * not from the payload. Malformed replies are logged and skipped, and socket failures end the scan
 * with a warning instead of an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

/// <summary>
/// Finds hubs by sending AIRUSB_DISCOVER to UDP 3241 and reading their JSON replies.
/// </summary>
public class UdpDiscoveryService
{
    public const int DiscoveryPort = 3241;
    private static readonly byte[] Probe = Encoding.ASCII.GetBytes("AIRUSB_DISCOVER");
    private static readonly TimeSpan ReplyWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Set this to a specific address to send the probe to one host instead of broadcasting.
    /// </summary>
    public IPAddress ProbeAddress { get; init; } = IPAddress.Broadcast;

    public event EventHandler<UsbIpServer>? ServerDiscovered;

    public async Task ScanAsync(CancellationToken ct = default)
    {
        try
        {
            // Port 0 lets the system choose a free local port, and the replies come back to that
            // port.
            using var client = new UdpClient(0) { EnableBroadcast = true };
            await client.SendAsync(Probe, new IPEndPoint(ProbeAddress, DiscoveryPort), ct);

            using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The two-second window starts after the probe is sent and covers all replies
            // together, not each one separately. The caller's token can end it sooner, and in
            // either case the scan returns normally.
            window.CancelAfter(ReplyWindow);
            while (true)
            {
                UdpReceiveResult reply;
                try { reply = await client.ReceiveAsync(window.Token); }
                catch (OperationCanceledException) { return; }

                var server = Parse(reply.Buffer);
                if (server == null)
                {
                    AppLog.Warn($"[UdpScan] Skipped malformed reply from {reply.RemoteEndPoint.Address}");
                    continue;
                }
                server.IpAddress = reply.RemoteEndPoint.Address.ToString();
                ServerDiscovered?.Invoke(this, server);
            }
        }
        catch (SocketException ex)
        {
            AppLog.Warn("[UdpScan] Scan failed: " + ex.Message);
        }
    }

    private static UsbIpServer? Parse(byte[] datagram)
    {
        try
        {
            using var doc = JsonDocument.Parse(datagram);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var server = new UsbIpServer { Status = ServerStatus.Online };
            // The typed getters throw InvalidOperationException on the wrong JSON kind, and
            // FormatException when a number does not fit, e.g. vid 70000 for GetUInt16. Both are
            // caught below and drop the whole reply.
            if (root.TryGetProperty("hostname", out var v)) server.Hostname = v.GetString() ?? string.Empty;
            if (root.TryGetProperty("mac", out v)) server.Mac = v.GetString() ?? string.Empty;
            if (root.TryGetProperty("name", out v)) server.FriendlyName = v.GetString() ?? string.Empty;
            if (root.TryGetProperty("port", out v)) server.Port = v.GetInt32();
            if (root.TryGetProperty("vid", out v)) server.DiscoveredVid = v.GetUInt16();
            if (root.TryGetProperty("pid", out v)) server.DiscoveredPid = v.GetUInt16();
            if (root.TryGetProperty("class", out v)) server.DiscoveredClass = v.GetByte();
            if (root.TryGetProperty("busy", out v)) server.DiscoveredBusy = v.GetBoolean();
            // A hub that reports vid 0, or omits vid, counts as having no device.
            server.HasDevice = server.DiscoveredVid != 0;
            return server;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
