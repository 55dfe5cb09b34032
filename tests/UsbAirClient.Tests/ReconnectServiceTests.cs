/*
 * Drives ReconnectService against a FakeUsbIpServer and the usbip stub, recording a snapshot of
 * the server on each ServerUpdated event. Track builds the service from real protocol, attach,
 * registry and printer services, tracks one hub, and returns once the requested number of updates
 * has arrived. The usbip.exe collection keeps these tests from running in parallel with the other
 * tests in that collection, which also change PATH and the stub state.
 */
using System.Net;
using System.Net.Sockets;
using UsbAirClient.Models;
using UsbAirClient.Services;
using Xunit;

namespace UsbAirClient.Tests;

[Collection("usbip.exe")]
public class ReconnectServiceTests
{
    /// <summary>
    /// Snapshot of one ServerUpdated event: status, auto-attach flag, device count, and the first
    /// device's status and port.
    /// </summary>
    record Update(ServerStatus Status, bool AutoAttaching, int Devices, DeviceStatus? First, int? Port);

    static UsbIpServer Hub(int port) => new() { Hostname = "hub", IpAddress = "127.0.0.1", Port = port };

    /// <summary>Tracks the hub and returns the first <paramref name="count"/> updates.</summary>
    static async Task<Update[]> Track(UsbIpServer server, int count)
    {
        var db = new UsbIdDatabase();
        var registry = new RegistryService();
        using var service = new ReconnectService(new UsbIpProtocolService(db), new UsbIpAttachService(registry), registry, new PrinterInstallService(db));
        var updates = new List<Update>();
        var done = new TaskCompletionSource();
        service.ServerUpdated += (_, e) =>
        {
            var first = e.Server.Devices.FirstOrDefault();
            lock (updates)
            {
                // Values are copied when the event is raised, so later changes to the server
                // object do not alter earlier records.
                updates.Add(new(e.Server.Status, e.IsAutoAttaching, e.Server.Devices.Count, first?.Status, first?.AttachedPort));
                if (updates.Count == count) done.TrySetResult();
            }
        };
        service.TrackServer(server);
        // Waits up to 15 seconds; any updates beyond count are left out of the result.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(15));
        lock (updates) return updates.Take(count).ToArray();
    }

    [Fact]
    public async Task TrackServerAutoAttachesAvailableDevice()
    {
        using var env = new StubEnv();
        // The stub state already gives port 1 to another host, so the new attach must get port 2.
        File.WriteAllText(Environment.GetEnvironmentVariable("USBIP_STUB_STATE")!, "1 192.0.2.1 2-1\n");
        using var hub = new FakeUsbIpServer([new("1-1", 0x046d, 0xc077, 0, 3)]);

        var updates = await Track(Hub(hub.Port), 3);

        Update[] expected =
        [
            new(ServerStatus.Online, false, 1, DeviceStatus.Available, null),
            new(ServerStatus.Online, true, 1, DeviceStatus.Available, null),
            new(ServerStatus.Online, false, 1, DeviceStatus.Attached, 2),
        ];
        // The first poll finds the device available, then auto-attach starts, then the device is
        // attached on port 2 and the flag clears.
        Assert.Equal(expected, updates);
    }

    [Fact]
    public async Task UnreachableHubGoesOfflineWithoutDevices()
    {
        // Binding and then stopping leaves a port where nothing listens, so connections are
        // refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var server = Hub(((IPEndPoint)closed.LocalEndpoint).Port);
        closed.Stop();
        // Preset to Online with one device, so the test shows that both are cleared.
        server.Status = ServerStatus.Online;
        server.Devices = [new UsbDevice { BusId = "1-1" }];

        Assert.Equal([new Update(ServerStatus.Offline, false, 0, null, null)], await Track(server, 1));
    }

    [Fact]
    public async Task PrinterGetsOneQueuePerHostAndModel()
    {
        using var env = new StubEnv();
        var calls = Path.Combine(env.Dir, "calls");
        var ps = Path.Combine(env.Dir, "powershell.exe");
        // A fake powershell.exe in Dir, ahead of any other on PATH, that appends its arguments as
        // one line to the calls file.
        File.WriteAllText(ps, $"#!/bin/sh\nprintf '%s\\n' \"$*\" >> '{calls}'\n");
        File.SetUnixFileMode(ps, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Two devices on one hub with the same vid and pid and interface class 7.
        using var hub = new FakeUsbIpServer([new("1-1", 0x04f9, 0x0027, 0, 7), new("1-2", 0x04f9, 0x0027, 0, 7)]);

        await Track(Hub(hub.Port), 5); // the whole poll: one update, then two per attach

        // Only one call for the two identical printers: one queue per host and model, on port 9100
        // at the hub's address.
        var call = Assert.Single(File.ReadAllLines(calls));
        Assert.StartsWith("-NoProfile -NonInteractive -Command ", call);
        Assert.Contains("-PrinterHostAddress '127.0.0.1' -PortNumber 9100", call);
    }
}
