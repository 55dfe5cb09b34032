/*
 * Keeps one card per hub in Servers. Cards come from UDP and mDNS discovery, reconnect updates and
 * pushed device events, and each of these is marshalled onto the WPF dispatcher before it touches
 * the collection. StartDiscovery starts the event listener, an endless UDP rescan loop, mDNS and a
 * one-time firmware check loop. Device events update the matching card and feed a per-IP transfer
 * tracker that reports abrupt ends to telemetry. Events from unknown senders create cards on the
 * fly. Tray state comes from the cards' toggled flags and is signalled through TrayStatusChanged
 * after updates.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UsbAirClient.Helpers;
using UsbAirClient.Models;
using UsbAirClient.Services;

namespace UsbAirClient.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Set true by StartDiscovery and cleared only after the first UDP scan finishes; the later
    /// periodic rescans leave it false.
    /// </summary>
    [ObservableProperty]
    private bool _isScanning;

    private readonly MdnsDiscoveryService _mdns;
    private readonly UdpDiscoveryService _udp;
    private readonly UsbIpProtocolService _protocol;
    private readonly UsbIpAttachService _attach;
    private readonly RegistryService _registry;
    private readonly ReconnectService _reconnect;
    private readonly UdpEventListenerService _eventListener;
    private readonly UsbIdDatabase _usbIds;
    private readonly FirmwareUpdateService _fwUpdate = new();
    /// <summary>
    /// Keys have the form "ip:manifestVersion", so each hub is prompted at most once per offered
    /// version for the life of this object. It is locked because update checks run on thread-pool
    /// threads.
    /// </summary>
    private readonly HashSet<string> _promptedFwUpdates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by event source IP, holding the span start (UTC), the highest job_bytes value reported
    /// so far and the firmware string. It is only touched from TrackTransferLifecycle, which runs
    /// inside the dispatcher callback of OnAirUsbEvent.
    /// </summary>
    private readonly Dictionary<string, (DateTime start, long peakBytes, string fw)> _activeTransfers = new();

    public event EventHandler? TrayStatusChanged;

    public ObservableCollection<ServerCardViewModel> Servers { get; } = new();

    [ObservableProperty]
    private bool _noServersVisible = true;

    public MainViewModel(
        MdnsDiscoveryService mdns,
        UdpDiscoveryService udp,
        UsbIpProtocolService protocol,
        UsbIpAttachService attach,
        RegistryService registry,
        ReconnectService reconnect,
        UdpEventListenerService eventListener,
        UsbIdDatabase usbIds)
    {
        _mdns = mdns;
        _udp = udp;
        _protocol = protocol;
        _attach = attach;
        _registry = registry;
        _reconnect = reconnect;
        _eventListener = eventListener;
        _usbIds = usbIds;

        // Both discovery sources feed the same handler
        _mdns.ServerDiscovered += OnServerDiscovered;
        _udp.ServerDiscovered += OnServerDiscovered;
        // Reconnect results go through OnServerUpdated, which can add a card when a hub's key has
        // changed.
        _reconnect.ServerUpdated += OnServerUpdated;
        // Pushed device events arrive on the listener's thread, and OnAirUsbEvent moves them to
        // the dispatcher.
        _eventListener.EventReceived += OnAirUsbEvent;
    }

    [RelayCommand]
    public void StartDiscovery()
    {
        IsScanning = true;
        _eventListener.Start();
        // This task never completes. The first scan clears IsScanning through the dispatcher
        // because the property is bound to the UI. In the loop the post-increment compares the old
        // count, so counts 0 to 5 wait 3000 ms and every later round waits 8000 ms.
        Task.Run(async () =>
        {
            await _udp.ScanAsync();
            Application.Current?.Dispatcher.Invoke(() => IsScanning = false);

            // Re-scan every 3 s for the first six rounds, then every 8 s, so
            // newly-plugged devices show up even when their announce was missed.
            var rescans = 0;
            while (true)
            {
                await Task.Delay(rescans++ < 6 ? 3000 : 8000);
                await _udp.ScanAsync();
            }
        });

        _mdns.Start();
        StartFirmwareUpdateLoop();
    }

    private bool _fwUpdateLoopStarted;

    private void StartFirmwareUpdateLoop()
    {
        // Repeated StartDiscovery calls reach here, and this flag keeps a second six-hour loop
        // from starting.
        if (_fwUpdateLoopStarted) return;
        _fwUpdateLoopStarted = true;
        
        Task.Run(async () =>
        {
            // Initial check
            await Task.Delay(TimeSpan.FromSeconds(20));
            // Exceptions are caught and logged so one failed check does not end the loop. The
            // first check is delayed 20 s, which gives discovery time to fill Servers with
            // firmware versions.
            try { await CheckAllDevicesForUpdatesAsync(); } catch (Exception ex) { AppLog.Warn($"[FwUpdate] check loop error: {ex.Message}"); }
            
            // Recheck every 6 hours
            while (true)
            {
                await Task.Delay(TimeSpan.FromHours(6));
                try { await CheckAllDevicesForUpdatesAsync(); } catch (Exception ex) { AppLog.Warn($"[FwUpdate] check loop error: {ex.Message}"); }
            }
        });
    }

    [RelayCommand]
    public async Task CheckForFirmwareUpdates()
    {
        // Shares the prompt set with the background loop, so a version already prompted for a hub
        // is not shown again when the check is run manually.
        await CheckAllDevicesForUpdatesAsync();
    }

    private async Task CheckAllDevicesForUpdatesAsync()
    {
        // Gather targets on UI thread
        var targets = new List<(string ip, string fw)>();
        // Servers is read only on the UI thread, and the list is copied first so the network
        // checks below run off that thread. Hubs without a firmware version, or with a transfer
        // running, are skipped.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var server in Servers)
            {
                if (!string.IsNullOrWhiteSpace(server.FirmwareVersion) && !server.IsTransferring)
                {
                    targets.Add((server.IpAddress, server.FirmwareVersion));
                }
            }
        });

        foreach (var (ip, fw) in targets)
        {
            var result = await _fwUpdate.CheckForUpdateAsync(fw);
            if (result.UpdateAvailable && result.Manifest != null)
            {
                var key = $"{ip}:{result.Manifest.Version}";
                bool isNew;
                lock (_promptedFwUpdates) isNew = _promptedFwUpdates.Add(key);
                if (isNew)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        var card = Servers.FirstOrDefault(s => s.IpAddress == ip);
                        if (card != null) card.UpdateAvailable = true;
                        // The last argument re-reads the card's firmware version by IP each time
                        // it is called, instead of keeping the fw captured at check time.
                        var dlg = new OtaUpdateDialog(_fwUpdate, result.Manifest, ip, fw, () => Servers.FirstOrDefault(s => s.IpAddress == ip)?.FirmwareVersion);
                        // ShowDialog is modal and runs inside Dispatcher.Invoke, so the calling
                        // update loop waits until the dialog closes before it checks the next hub.
                        dlg.ShowDialog();
                        // The badge is cleared only when CompareVersions returns zero or more for
                        // the card's current version against the manifest version. Otherwise it
                        // stays set.
                        if (card != null && FirmwareUpdateService.CompareVersions(card.FirmwareVersion, result.Manifest!.Version) >= 0)
                            card.UpdateAvailable = false;
                    });
                }
            }
        }
    }

    private void OnServerDiscovered(object? sender, UsbIpServer server)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // An empty IP falls back to the hostname. The result is compared with each card's Key
            // and is also passed to the reconnect service.
            var key = !string.IsNullOrEmpty(server.IpAddress) ? server.IpAddress : server.Hostname;
            var existing = Servers.FirstOrDefault(s => s.Key == key);
            // An existing card is left untouched here, and its data is refreshed only through the
            // reconnect path.
            if (existing == null)
            {
                var vm = new ServerCardViewModel(server, _attach, _registry);
                Servers.Add(vm);
                NoServersVisible = false;
            }

            // The label depends only on the sender's type. AddServer passes this view model and
            // OnAirUsbEvent passes the event listener, so both are reported as "udp".
            var discoverySource = sender is MdnsDiscoveryService ? "mdns" : "udp";
            // The device is set before TrackEvent, so device_found is recorded against this MAC.
            // The firmware is passed as null because discovery does not carry it here.
            TelemetryService.Instance.SetCurrentDevice(server.Mac, null);
            TelemetryService.Instance.TrackEvent("device_found", new Dictionary<string, object>
            {
                ["discovery"] = discoverySource,
                ["ip"]        = server.IpAddress,
                ["mac"]       = server.Mac,
                ["busy"]      = server.DiscoveredBusy || server.Status == ServerStatus.Offline,
            });

            // _reconnect.MergeDiscoveryInfo must run BEFORE TrackServer so
            // the monitoring started by TrackServer sees the freshly-updated IP.
            _reconnect.MergeDiscoveryInfo(key, server);
            _reconnect.TrackServer(server);
        });
    }

    /// <summary>A hub typed in by hand gets its card and is tracked like a discovered one.</summary>
    public void AddServer(string address) => OnServerDiscovered(this, new UsbIpServer
    {
        Hostname = address,
        IpAddress = address,
        IsManual = true,
        Status = ServerStatus.Discovering,
    });

    /// <summary>
    /// Reconnect updates are matched by the same IP-or-hostname key as discovery.
    /// </summary>
    private void OnServerUpdated(object? sender, ServerUpdateEventArgs e)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var server = e.Server;
            var key = !string.IsNullOrEmpty(server.IpAddress) ? server.IpAddress : server.Hostname;
            var existing = Servers.FirstOrDefault(s => s.Key == key);
            if (existing != null)
            {
                // While auto-attaching, the card is only marked busy and the method returns early,
                // so no TrayStatusChanged is raised for that update.
                if (e.IsAutoAttaching)
                {
                    existing.SetBusy(true);
                    return;
                }
                else
                {
                    existing.SetBusy(false);
                    existing.SyncFromServer(server);
                }
            }
            else
            {
                // IP changed - new key, add a card for it
                var vm = new ServerCardViewModel(server, _attach, _registry);
                // A fresh card is synced at once, so fields that only SyncFromServer sets are
                // filled before it appears in the list.
                vm.SyncFromServer(server);
                Servers.Add(vm);
                NoServersVisible = false;
            }
            TrayStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Bytes-aware stuck-transfer detector. Called on every device event;
    /// emits a "transfer_aborted" telemetry event when a transfer ends
    /// abruptly without a TRANSFER_COMPLETE in between.
    /// </summary>
    private void TrackTransferLifecycle(AirUsbEvent evt)
    {
        var ip = evt.SourceIp;
        // The event type is upper-cased here, so this switch ignores case, unlike the exact-case
        // switch in OnAirUsbEvent.
        switch (evt.EventType.ToUpperInvariant())
        {
            case "TRANSFER_ACTIVE":
            case "JOB_START":
                // A start event always opens a new span, which resets the start time and the peak
                // even if this IP was already being tracked.
                _activeTransfers[ip] = (DateTime.UtcNow, 0L, evt.Firmware);
                break;

            case "HEARTBEAT":
            {
                // Device's view of the running transfer. Trust job_active as the
                // source of truth: when false, end the local transfer span without
                // waiting for the explicit TRANSFER_COMPLETE event.
                bool deviceJobActive = evt.TelemetryData.TryGetValue("job_active", out var jaObj)
                                       && jaObj is bool jb && jb;
                // Only a boxed long is accepted. Any other type or a missing key counts as 0
                // bytes.
                long deviceJobBytes  = evt.TelemetryData.TryGetValue("job_bytes", out var jbObj)
                                       && jbObj is long js ? js : 0L;

                // While the job is active the peak only grows: reports of 5000 and then 3000 bytes
                // keep 5000. A heartbeat with no open span starts one at the current time.
                if (deviceJobActive)
                {
                    if (_activeTransfers.TryGetValue(ip, out var e))
                        _activeTransfers[ip] = (e.start, Math.Max(e.peakBytes, deviceJobBytes), e.fw);
                    else
                        _activeTransfers[ip] = (DateTime.UtcNow, deviceJobBytes, evt.Firmware);
                }
                else if (_activeTransfers.TryGetValue(ip, out var entry))
                {
                    // Device says job is done — close the local transfer span immediately.
                    EmitTransferAborted(ip, entry, "job_inactive_no_complete");
                    // The span is removed once reported, so later inactive heartbeats do not
                    // report the same transfer again.
                    _activeTransfers.Remove(ip);
                }
                break;
            }
            case "TRANSFER_COMPLETE":
            case "JOB_END":
                // A normal end drops the span without emitting any telemetry.
                _activeTransfers.Remove(ip);
                break;

            case "DEVICE_DISCONNECTED":
                // A disconnect only counts as an abort if a span is open for that IP.
                if (_activeTransfers.TryGetValue(ip, out var st))
                {
                    EmitTransferAborted(ip, st, "device_disconnected");
                    _activeTransfers.Remove(ip);
                }
                break;
        }
    }

    private static void EmitTransferAborted(string ip, (DateTime start, long peakBytes, string fw) st, string reason)
    {
        // Math.Round rounds midpoints to even by default, so a span of 12.5 s is reported as 12.
        var seconds = (int)Math.Round((DateTime.UtcNow - st.start).TotalSeconds);
        AppLog.Warn($"[Transfer] ABORTED on {ip} after {seconds}s, peak {st.peakBytes} bytes, fw={st.fw}, reason={reason}");
        TelemetryService.Instance.TrackEvent("transfer_aborted", new Dictionary<string, object>
        {
            ["ip"]          = ip,
            ["duration_s"]  = seconds,
            ["bytes"]       = st.peakBytes,
            ["fw"]          = st.fw ?? "",
            ["reason"]      = reason,
        });
    }

    /// <summary>High-volume events like CLIENT_CONNECTED/CLIENT_DISCONNECTED that
    /// are kept out of telemetry.</summary>
    private static readonly HashSet<string> _telemetrySuppressedEvents =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "CLIENT_CONNECTED",
            "CLIENT_DISCONNECTED",
        };

    /// <summary>
    /// Every step runs on the dispatcher, so Servers and the transfer map are touched from one
    /// thread.
    /// </summary>
    private void OnAirUsbEvent(object? sender, AirUsbEvent evt)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Cards are matched by IpAddress here, not by Key as in the discovery handlers.
            var card = Servers.FirstOrDefault(s => s.IpAddress == evt.SourceIp);

            // Forward the event with the card's MAC and the firmware to telemetry.
            // Suppressed high-volume events skip telemetry but still update local
            // card state below.
            if (!_telemetrySuppressedEvents.Contains(evt.EventType))
            {
                // For an unknown sender card is null, so the event is sent with a null MAC.
                TelemetryService.Instance.SetCurrentDevice(card?.Mac, evt.Firmware);
                TelemetryService.Instance.TrackEvent(
                    evt.EventType.ToLowerInvariant(),
                    evt.TelemetryData);
            }

            // Lifecycle tracking runs before the unknown-card check, so hubs without a card are
            // tracked too.
            TrackTransferLifecycle(evt);

            if (card == null)
            {
                // Event from an unknown device — auto-create a card
                if (!string.IsNullOrWhiteSpace(evt.SourceIp))
                {
                    AppLog.Info($"[Event] {evt.EventType} from NEW device {evt.SourceIp} — auto-registering from event");

                    // Create a synthetic server from the event
                    var newServer = new UsbIpServer
                    {
                        Hostname = evt.SourceIp,  // Will be updated when discovery completes
                        IpAddress = evt.SourceIp,
                        Mac = string.Empty,
                        Port = 3240,
                        Status = ServerStatus.Discovering,
                    };
                    // Dispatcher.Invoke runs at once when called from the dispatcher thread, so
                    // the card exists when this returns. Port 3240 is the standard USB/IP port.
                    OnServerDiscovered(sender, newServer);

                    // Trigger a scan to get full device info
                    _ = _udp.ScanAsync();
                }
                // The triggering event is not applied to the new card, so its state waits for
                // discovery or later events.
                return;
            }

            AppLog.Info($"[Event] {evt.EventType} from {evt.SourceIp} — updating card");

            // Update firmware version from event
            if (!string.IsNullOrWhiteSpace(evt.Firmware))
            {
                // Every event that carries firmware updates the card, which is what the update
                // check reads.
                card.FirmwareVersion = evt.Firmware;
            }

            // Matching here is case-sensitive, so an event type in another case reaches telemetry
            // and the tracker but changes no card state.
            switch (evt.EventType)
            {
                case "DEVICE_CONNECTED":
                    // Auto-name from VID:PID via the USB ID database.
                    var deviceName = _usbIds.Resolve(evt.VendorId, evt.ProductId);
                    // The resolved name is passed along with the raw VID, PID and class.
                    card.ApplyDeviceConnected(
                        evt.VendorId,
                        evt.ProductId,
                        evt.DeviceClass,
                        deviceName);
                    break;

                case "DEVICE_DISCONNECTED":
                    // An open transfer span for this IP was already reported and cleared by
                    // TrackTransferLifecycle above.
                    card.ApplyDeviceDisconnected();
                    break;

                case "CLIENT_CONNECTED":
                    // Fires on every TCP poll-connection, not on an actual attach — ignored.
                    AppLog.Info("[Event] CLIENT_CONNECTED ignored (fires on every TCP poll)");
                    break;

                case "CLIENT_DISCONNECTED":
                    AppLog.Info("[Event] CLIENT_DISCONNECTED ignored (fires on every TCP poll)");
                    break;

                case "TRANSFER_ACTIVE":
                case "JOB_START":
                    // This and TRANSFER_COMPLETE update the card's transfer state, which makes the
                    // firmware update check skip the hub while IsTransferring is true.
                    card.ApplyTransferActive();
                    break;

                case "TRANSFER_COMPLETE":
                case "JOB_END":
                    // Completion figures come from the event's own job fields, not from the peak
                    // kept in the transfer map.
                    card.ApplyTransferComplete(evt.JobBytes, evt.JobDurationSeconds);
                    break;

                case "HEARTBEAT":
                    // Heartbeat events carry telemetry fields in TelemetryData.
                    if (evt.TelemetryData.TryGetValue("rssi", out var rssiObj) &&
                        rssiObj is long rssiLong && rssiLong != 0)
                    {
                        // An RSSI of 0 or a value that is not a long is treated as missing. Valid
                        // values are narrowed to int.
                        card.ApplyHeartbeat((int)rssiLong);
                    }
                    break;
            }

            // Raised after every event that reaches a known card, including the ignored client
            // events.
            TrayStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// No cards, or no toggled card, counts as Offline. A single toggled card among many counts as
    /// Online.
    /// </summary>
    public ServerStatus GetOverallStatus()
    {
        if (!Servers.Any()) return ServerStatus.Offline;
        if (!Servers.Any(s => s.IsToggled)) return ServerStatus.Offline;
        return ServerStatus.Online;
    }

    public string GetTrayTooltip()
    {
        if (!Servers.Any()) return "Air USB — No devices found";

        var connected = Servers.Count(s => s.IsToggled);
        var total = Servers.Count;
        // With 1 of 3 cards toggled this gives "Air USB — 1/3 hubs connected". With one card the
        // word is "hub".
        return $"Air USB — {connected}/{total} hub{(total == 1 ? "" : "s")} connected";
    }
}
