/*
 * Checks three discovery paths against loopback-only peers: a UDP probe scan answered by a fake
 * hub, an mDNS advertisement picked up by MdnsDiscoveryService, and the event listener that turns
 * JSON datagrams into AirUsbEvent objects. Each test hooks a handler onto the service's event and
 * starts or runs the service. It then waits on a task that completes when the expected data
 * arrives, bounded by Wait, so a silent service fails rather than hangs. Malformed input is mixed
 * in to show it is dropped without stopping later datagrams.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;
using UsbAirClient.Models;
using UsbAirClient.Services;
using Xunit;

namespace UsbAirClient.Tests;

// Run only inside the private network namespace (see the test instructions): loopback only.
public class DiscoveryTests
{
    /// <summary>
    /// Bounds each receive and each wait in these tests.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Sent last in every ListenAsync call, because ListenAsync completes only when a HEARTBEAT
    /// event arrives. It also carries a negative integer, a boolean and a large integer, to check
    /// how TelemetryData keeps their types.
    /// </summary>
    private const string Heartbeat = """{"event":"HEARTBEAT","fw":"6.5.1","rssi":-81,"job_active":true,"job_bytes":52000}""";

    [Fact]
    public async Task UdpScan_RaisesEachWellFormedReplyWithAllFields()
    {
        // The fake hub is bound to the discovery port before the scan starts, so it is already
        // waiting when the probe is sent.
        using var hub = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpDiscoveryService.DiscoveryPort));
        var hubTask = Task.Run(async () =>
        {
            using var cts = new CancellationTokenSource(Wait);
            // Takes one probe only; its source endpoint is where the scanner receives, so the
            // replies go back there.
            var probe = await hub.ReceiveAsync(cts.Token);
            // Three replies: a complete one, a cut-off JSON fragment that must be ignored, and one
            // without "port" whose vid, pid and class are zero.
            foreach (var reply in new[]
            {
                """{"hostname":"airusb-3f2a","mac":"24-6F-28-3F-2A-10","name":"Office printer","port":3250,"vid":1008,"pid":1047,"class":7,"busy":false}""",
                "{\"hostname\":",
                """{"hostname":"airusb-77b1","mac":"24-6F-28-77-B1-04","name":"Spare","vid":0,"pid":0,"class":0,"busy":true}""",
            })
                await hub.SendAsync(Encoding.UTF8.GetBytes(reply), probe.RemoteEndPoint);
            // Returned so the test can check the probe's text.
            return Encoding.ASCII.GetString(probe.Buffer);
        });

        var servers = new List<UsbIpServer>();
        var scanner = new UdpDiscoveryService { ProbeAddress = IPAddress.Loopback };
        // The lock is needed because the event may be raised on a receiving thread.
        scanner.ServerDiscovered += (_, s) => { lock (servers) servers.Add(s); };
        // ScanAsync finishes on its own; the outer wait only guards against a hang.
        await scanner.ScanAsync().WaitAsync(Wait);

        Assert.Equal("AIRUSB_DISCOVER", await hubTask);
        // Two, not three: the broken fragment raises nothing.
        Assert.Equal(2, servers.Count);
        var printer = servers.Single(s => s.Hostname == "airusb-3f2a");
        // IpAddress comes from the reply's source address, since the JSON has no address field.
        Assert.Equal(("127.0.0.1", "24-6F-28-3F-2A-10", "Office printer", 3250, ServerStatus.Online),
            (printer.IpAddress, printer.Mac, printer.FriendlyName, printer.Port, printer.Status));
        // A nonzero vid and pid give HasDevice true, and busy false passes through as
        // DiscoveredBusy.
        Assert.Equal(((ushort)1008, (ushort)1047, (byte)7, false, true),
            (printer.DiscoveredVid, printer.DiscoveredPid, printer.DiscoveredClass, printer.DiscoveredBusy, printer.HasDevice));
        var spare = servers.Single(s => s.Hostname == "airusb-77b1");
        // Without "port" in the reply the server gets 3240. With vid, pid and class all zero,
        // HasDevice is false even though busy is true.
        Assert.Equal(("127.0.0.1", "24-6F-28-77-B1-04", "Spare", 3240, ServerStatus.Online, true, false),
            (spare.IpAddress, spare.Mac, spare.FriendlyName, spare.Port, spare.Status, spare.DiscoveredBusy, spare.HasDevice));
    }

    [Fact]
    public async Task Mdns_RaisesAdvertisedHub()
    {
        // Refuse to multicast onto a real LAN: only loopback may be up here.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up),
            n => Assert.Equal(NetworkInterfaceType.Loopback, n.NetworkInterfaceType));
        // Publishes instance "hub-1" of the service's own type on port 3240 at loopback, with the
        // hub's MAC as a TXT property.
        using var advertiser = new ServiceDiscovery();
        var profile = new ServiceProfile("hub-1", MdnsDiscoveryService.ServiceType, 3240, new[] { IPAddress.Loopback });
        profile.AddProperty("mac", "24-6F-28-3F-2A-10");
        advertiser.Advertise(profile);

        using var mdns = new MdnsDiscoveryService();
        // Continuations run asynchronously, so the test does not resume on the discovery
        // callback's thread. TrySetResult lets repeated discoveries of the same hub pass without
        // error.
        var found = new TaskCompletionSource<UsbIpServer>(TaskCreationOptions.RunContinuationsAsynchronously);
        mdns.ServerDiscovered += (_, s) => found.TrySetResult(s);
        mdns.Start();
        var hub = await found.Task.WaitAsync(Wait);

        // Hostname is the advertised host name, FriendlyName is the instance name, and Mac comes
        // from the TXT property.
        Assert.Equal(("127.0.0.1", 3240, "24-6F-28-3F-2A-10", profile.HostName.ToString(), "hub-1", ServerStatus.Online),
            (hub.IpAddress, hub.Port, hub.Mac, hub.Hostname, hub.FriendlyName, hub.Status));
    }

    [Fact]
    public async Task EventListener_RaisesWellFormedDatagramsWithFields()
    {
        // The middle datagram is not JSON. The test expects the other two to be raised in the
        // order they were sent.
        var events = await ListenAsync(
            """{"event":"DEVICE_CONNECTED","fw":"6.5.1","vid":1208,"pid":1568,"class":7}""", "not json", Heartbeat);

        Assert.Equal(2, events.Count);
        var connected = events[0];
        Assert.Equal(("DEVICE_CONNECTED", "127.0.0.1", "6.5.1", (ushort)1208, (ushort)1568, (byte)7),
            (connected.EventType, connected.SourceIp, connected.Firmware, connected.VendorId, connected.ProductId, connected.DeviceClass));
        var heartbeat = events[1];
        Assert.Equal(("HEARTBEAT", "127.0.0.1", "6.5.1", 52000L), (heartbeat.EventType, heartbeat.SourceIp, heartbeat.Firmware, heartbeat.JobBytes));
        // Whole numbers land in TelemetryData as long and booleans as bool, including fields not
        // mapped to properties.
        Assert.Equal(-81L, Assert.IsType<long>(heartbeat.TelemetryData["rssi"]));
        Assert.True(Assert.IsType<bool>(heartbeat.TelemetryData["job_active"]));
    }

    [Fact]
    public async Task EventListener_SurvivesDatagramWithUndecodableString()
    {
        // Valid JSON, but "\ud800" cannot be read as a string.
        var events = await ListenAsync("""{"event":"NOTE","text":"\ud800"}""", Heartbeat);
        // The last event being the heartbeat shows the listener kept receiving after the
        // unreadable datagram.
        Assert.Equal("HEARTBEAT", events[^1].EventType);
    }

    /// <summary>
    /// Sends each datagram to the listener's event port and returns the events raised up to the
    /// first HEARTBEAT. Each batch must therefore end with one, or the call times out.
    /// </summary>
    private static async Task<List<AirUsbEvent>> ListenAsync(params string[] datagrams)
    {
        var events = new List<AirUsbEvent>();
        var last = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new UdpEventListenerService();
        listener.EventReceived += (_, e) =>
        {
            lock (events) events.Add(e);
            if (e.EventType == "HEARTBEAT") last.TrySetResult();
        };
        // Subscribing before Start means no early event is missed.
        listener.Start();
        using var sender = new UdpClient();
        foreach (var d in datagrams)
            await sender.SendAsync(Encoding.UTF8.GetBytes(d), new IPEndPoint(IPAddress.Loopback, UdpEventListenerService.EventPort));
        await last.Task.WaitAsync(Wait);
        // Copied under the lock, so stray events arriving after the wait cannot change the
        // returned list.
        lock (events) return events.ToList();
    }
}
