/*
 * Keeps a list of hubs and runs one polling loop per hub that refreshes the hub every five seconds
 * until Dispose. Each poll fetches the hub's devices, applies the stored auto-attach choices and
 * marks devices already attached locally. It then installs printer queues, raises ServerUpdated,
 * and tries to attach each available device that has auto-attach on. Discovery results reach
 * tracked hubs through MergeDiscoveryInfo, which updates the tracked object in place, so the next
 * poll uses the latest address.
 */
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

public sealed class ServerUpdateEventArgs(UsbIpServer server, bool isAutoAttaching) : EventArgs
{
    public UsbIpServer Server { get; } = server;
    public bool IsAutoAttaching { get; } = isAutoAttaching;
}

/// <summary>
/// Polls every tracked hub's device list, keeps its status current and re-attaches
/// the devices the user wants attached, also after the hub has been offline.
/// </summary>
public sealed class ReconnectService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly UsbIpProtocolService _protocol;
    private readonly UsbIpAttachService _attach;
    private readonly RegistryService _registry;
    private readonly PrinterInstallService _printers;
    private readonly List<UsbIpServer> _tracked = new();
    private readonly CancellationTokenSource _cts = new();

    public event EventHandler<ServerUpdateEventArgs>? ServerUpdated;

    public ReconnectService(UsbIpProtocolService protocol, UsbIpAttachService attach,
        RegistryService registry, PrinterInstallService printers)
    {
        _protocol = protocol;
        _attach = attach;
        _registry = registry;
        _printers = printers;
    }

    /// <summary>
    /// The IP address is preferred as both connect target and identity. The hostname is used only
    /// when no address is known, e.g. for an mDNS result without an A record.
    /// </summary>
    private static string KeyOf(UsbIpServer server) =>
        !string.IsNullOrEmpty(server.IpAddress) ? server.IpAddress : server.Hostname;

    /// <summary>
    /// A hub matches by MAC, compared without case and only when the tracked copy has one, or
    /// otherwise by its KeyOf value. A hub whose IP changed is therefore still found by its MAC.
    /// </summary>
    private UsbIpServer? FindTracked(string key, UsbIpServer server) => _tracked.FirstOrDefault(t =>
        (!string.IsNullOrEmpty(t.Mac) && string.Equals(t.Mac, server.Mac, StringComparison.OrdinalIgnoreCase)) ||
        KeyOf(t) == key);

    public void MergeDiscoveryInfo(string key, UsbIpServer server)
    {
        lock (_tracked)
        {
            var tracked = FindTracked(key, server);
            // There is nothing to merge when the hub is untracked or when the caller passed the
            // tracked object itself.
            if (tracked == null || ReferenceEquals(tracked, server)) return;
            // Empty strings never overwrite known identity fields. Port and the discovery fields,
            // by contrast, are copied as given, including DiscoveredBusy, which PollAsync reads.
            if (!string.IsNullOrEmpty(server.Hostname)) tracked.Hostname = server.Hostname;
            if (!string.IsNullOrEmpty(server.IpAddress)) tracked.IpAddress = server.IpAddress;
            if (!string.IsNullOrEmpty(server.Mac)) tracked.Mac = server.Mac;
            if (!string.IsNullOrEmpty(server.FriendlyName)) tracked.FriendlyName = server.FriendlyName;
            tracked.Port = server.Port;
            tracked.DiscoveredVid = server.DiscoveredVid;
            tracked.DiscoveredPid = server.DiscoveredPid;
            tracked.DiscoveredClass = server.DiscoveredClass;
            tracked.DiscoveredBusy = server.DiscoveredBusy;
            tracked.HasDevice = server.HasDevice;
            tracked.LastSeen = server.LastSeen;
        }
    }

    public void TrackServer(UsbIpServer server)
    {
        lock (_tracked)
        {
            // A hub that is already tracked is ignored, so each hub gets only one monitoring loop.
            if (FindTracked(KeyOf(server), server) != null) return;
            _tracked.Add(server);
        }
        AppLog.Info($"[Reconnect] Monitoring {server.DisplayName} ({KeyOf(server)}:{server.Port})");
        _ = Task.Run(() => MonitorAsync(server, _cts.Token));
    }

    private async Task MonitorAsync(UsbIpServer server, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // A failed poll is logged and the loop continues after the usual delay. Once
                // cancellation is requested the exception is not caught here, and the cancellation
                // thrown by Task.Delay ends the loop through the outer catch.
                try { await PollAsync(server, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    AppLog.Error($"[Reconnect] Poll of {KeyOf(server)} failed", ex);
                }
                await Task.Delay(PollInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task PollAsync(UsbIpServer server, CancellationToken ct)
    {
        var target = KeyOf(server);
        List<UsbDevice> devices;
        try
        {
            devices = await _protocol.GetDeviceListAsync(target, server.Port, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The warning is logged only on the change to Offline, not again on every failed poll
            // after that.
            if (server.Status != ServerStatus.Offline)
                AppLog.Warn($"[Reconnect] {target}:{server.Port} unreachable: {ex.Message}");
            server.Status = ServerStatus.Offline;
            server.Devices = new();
            ServerUpdated?.Invoke(this, new(server, false));
            return;
        }

        foreach (var device in devices)
        {
            // Choices are stored by hostname and bus id, not by the KeyOf value. A hub whose
            // address changes therefore keeps its stored choices as long as its hostname stays the
            // same.
            device.AutoAttach = _registry.GetAutoAttach(server.Hostname, device.BusId);
            device.IsManuallyDisabled = !device.AutoAttach;
        }
        var attached = await _attach.GetAttachedPortsForServerAsync(target, ct, devices);
        foreach (var device in devices)
        {
            // attached pairs each local port with a remote bus id. When nothing matches,
            // FirstOrDefault returns a default pair whose Value is null.
            var local = attached.FirstOrDefault(p => p.Value == device.BusId);
            if (local.Value != null)
            {
                device.Status = DeviceStatus.Attached;
                device.AttachedPort = local.Key;
            }
            else if (server.DiscoveredBusy)
            {
                // A device not attached here is shown as busy when the hub's last discovery reply
                // said it was in use.
                device.Status = DeviceStatus.Busy;
            }
        }
        server.Devices = devices;
        server.Status = ServerStatus.Online;
        server.LastSeen = DateTime.UtcNow;
        // Class 7 is the USB printer class. Each printer goes to EnsureInstalledAsync, which acts
        // only once per host and device.
        foreach (var printer in devices.Where(d => d.EffectiveClass == 7))
            await _printers.EnsureInstalledAsync(target, printer);
        ServerUpdated?.Invoke(this, new(server, false));

        // Only devices still Available with auto-attach on are tried. Each attempt raises
        // ServerUpdated with IsAutoAttaching true before it and false after it.
        foreach (var device in devices.Where(d => d.Status == DeviceStatus.Available && d.AutoAttach))
        {
            ServerUpdated?.Invoke(this, new(server, true));
            var result = await _attach.AttachAsync(target, device.BusId, ct);
            if (result.Success)
            {
                device.Status = DeviceStatus.Attached;
                device.AttachedPort = result.Port;
            }
            else if (result.IsBusy)
            {
                device.Status = DeviceStatus.Busy;
            }
            else
            {
                // The device keeps its status, so the same filter picks it up again on the next
                // poll.
                AppLog.Warn($"[Reconnect] Auto-attach of {target}/{device.BusId} failed, retrying next poll: {result.ErrorMessage}");
            }
            ServerUpdated?.Invoke(this, new(server, false));
        }
    }

    /// <summary>
    /// Cancelling stops every monitoring loop at its next delay or cancellable call.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
