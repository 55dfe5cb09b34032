/*
 * Keeps one card's display and attach toggle in step with a USB/IP server and its first device,
 * and turns the user's toggle into attach or detach calls. Server snapshots go through
 * SyncFromServer into ApplyState, and pushed server events go through the Apply* handlers. Both
 * set _isSyncing while they write properties, so the toggle's change hook ignores those writes and
 * only user flips start ToggleAsync. ToggleAsync holds IsBusy for its whole run, and while IsBusy
 * is set, ApplyState refreshes only name, icon and subtitle. Heartbeat RSSI drives a separate
 * warning chip that appears only when the signal is poor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using UsbAirClient.Helpers;
using UsbAirClient.Models;
using UsbAirClient.Services;

namespace UsbAirClient.ViewModels
{
    public partial class ServerCardViewModel : ObservableObject
    {
        /// <summary>
        /// Runs the attach and detach commands and lists the local ports currently bound to a
        /// server's devices.
        /// </summary>
        private readonly UsbIpAttachService _attachSvc;
        private readonly RegistryService _registry;
        /// <summary>
        /// Replaced on every SyncFromServer, so Key, IpAddress and Mac always reflect the latest
        /// snapshot.
        /// </summary>
        private UsbIpServer _server;
        /// <summary>
        /// Null while the server is offline or has no usable device; ToggleAsync does nothing while
        /// it is null.
        /// </summary>
        private UsbDevice? _device;
        /// <summary>
        /// Set only inside ApplyState and the event handlers, so OnIsToggledChanged can tell their
        /// programmatic toggle writes apart from the user's clicks.
        /// </summary>
        private bool _isSyncing;

        private DateTime _lastEventUtc = DateTime.MinValue;

        [ObservableProperty] private bool _isToggled;
        /// <summary>
        /// Also notifies CanToggle, because that value depends on both IsBusy and IsEnabled.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))] private bool _isBusy;
        public bool CanToggle => IsEnabled && !IsBusy;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))] private bool _isEnabled = true;
        [ObservableProperty] private string _deviceName = "Scanning...";
        [ObservableProperty] private string _deviceIcon = "\U0001F50D";
        [ObservableProperty] private string _statusLabel = string.Empty;
        [ObservableProperty] private string _subtitle = string.Empty;
        [ObservableProperty] private bool _isTransferring;
        [ObservableProperty] private bool _hasDevice;
        [ObservableProperty] private bool _isNoDevice;
        [ObservableProperty] private bool _isOffline;

        /// <summary>
        /// Prefers the IP address and falls back to the hostname when the IP is empty; ToggleAsync
        /// builds its attach target the same way.
        /// </summary>
        public string Key => string.IsNullOrEmpty(_server.IpAddress) ? _server.Hostname : _server.IpAddress;
        public string IpAddress => _server.IpAddress;
        public string Mac => _server.Mac;

        /// <summary>
        /// USB class 7 is treated as a printer; a server flagged as a printer counts even when no
        /// device is known.
        /// </summary>
        public bool IsPrinter => _device?.EffectiveClass == 7 || _server.IsPrinter;

        [ObservableProperty] private string _firmwareVersion = string.Empty;
        [ObservableProperty] private bool _updateAvailable;

        /// <summary>
        /// Applies state with no device, so a new card starts as either "Device offline" or "No
        /// device plugged in" until the first sync.
        /// </summary>
        public ServerCardViewModel(UsbIpServer server, UsbIpAttachService attachSvc,
            RegistryService registry)
        {
            _server     = server;
            _attachSvc  = attachSvc;
            _registry   = registry;
            ApplyState(server, null);
        }

        /// <summary>
        /// While IsBusy is true, IsToggled writes made inside ToggleAsync itself (reverting on
        /// failure) return here instead of starting a second toggle.
        /// </summary>
        partial void OnIsToggledChanged(bool value)
        {
            if (_isSyncing || IsBusy) return;
            _ = ToggleAsync(value);
        }

        /// <summary>
        /// Runs fire-and-forget from the toggle hook and reports failures through StatusLabel,
        /// IsToggled and telemetry, because nothing awaits the task.
        /// </summary>
        private async Task ToggleAsync(bool attach)
        {
            if (_device == null) return;
            IsBusy = true;
            StatusLabel = string.Empty;
            try
            {
                if (attach)
                {
                    // The registry auto-attach preference is saved before the attach is tried, so
                    // it stays set even if the attach then fails.
                    _device.IsManuallyDisabled = false;
                    _device.AutoAttach = true;
                    _registry.SetAutoAttach(_server.Hostname, _device.BusId, true);

                    string target = !string.IsNullOrEmpty(_server.IpAddress) ? _server.IpAddress : _server.Hostname;
                    // The 20-second token bounds the attach call itself, and the polling loop
                    // below makes up to 20 one-second checks alongside it.
                    using var attachCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var attachTask = _attachSvc.AttachAsync(target, _device.BusId, attachCts.Token);
                    bool foundLocally = false;
                    
                    // Each poll asks for the server's local ports. As soon as any port appears,
                    // the card counts as attached without waiting for attachTask to finish.
                    for (int attempt = 0; attempt < 20; attempt++)
                    {
                        if (attachTask.IsCompleted) break;
                        await Task.Delay(1000);
                        var localPorts = await _attachSvc.GetAttachedPortsForServerAsync(target, default, new[] { _device });
                        if (localPorts.Count > 0)
                        {
                            // FirstOrDefault on a dictionary returns a pair with a null Value when
                            // nothing matches. For example, with ports {3:"1-2"} and BusId "1-1"
                            // there is no match, so the first key, 3, is used.
                            var match = localPorts.FirstOrDefault(p => p.Value == _device.BusId);
                            _device.Status = DeviceStatus.Attached;
                            _device.AttachedPort = match.Value != null ? match.Key : localPorts.Keys.First();
                            AppLog.Info($"[Toggle] Device appeared on port {_device.AttachedPort} (attach still running)");
                            foundLocally = true;

                            TelemetryService.Instance.TrackEvent("device_attached", new Dictionary<string, object>
                            {
                                { "ip", target },
                                { "busid", _device.BusId },
                                { "vid", _device.VendorId.ToString("X4") },
                                { "pid", _device.ProductId.ToString("X4") },
                            });
                            break;
                        }
                    }

                    // The attach finished or the polls ran out before a port was seen, so the
                    // outcome comes from the attach result.
                    if (!foundLocally)
                    {
                        var result = await attachTask;
                        if (result.Success)
                        {
                            _device.Status = DeviceStatus.Attached;
                            _device.AttachedPort = result.Port;
                            
                            TelemetryService.Instance.TrackEvent("device_attached", new Dictionary<string, object>
                            {
                                { "ip", target },
                                { "busid", _device.BusId },
                                { "vid", _device.VendorId.ToString("X4") },
                                { "pid", _device.ProductId.ToString("X4") },
                            });
                        }
                        else if (result.IsBusy)
                        {
                            // Another client holds the device, so the toggle is switched off and
                            // disabled until a later sync reports it free.
                            _device.Status = DeviceStatus.Busy;
                            StatusLabel = "In use by another client";
                            IsEnabled = false;
                            IsToggled = false;

                            TelemetryService.Instance.TrackEvent("attach_failed", new Dictionary<string, object>
                            {
                                { "ip", target },
                                { "reason", "busy" },
                                { "code", 0 }
                            });
                        }
                        else
                        {
                            // A non-zero exit is not final. After a short pause the ports are
                            // checked once more, and any bound port counts as success.
                            AppLog.Warn($"[Toggle] Attach exit non-zero: {result.ErrorMessage} — final port check...");
                            await Task.Delay(500);
                            var ports = await _attachSvc.GetAttachedPortsForServerAsync(target, default, new[] { _device });
                            if (ports.Count > 0)
                            {
                                var match = ports.FirstOrDefault(p => p.Value == _device.BusId);
                                _device.Status = DeviceStatus.Attached;
                                _device.AttachedPort = match.Value != null ? match.Key : ports.Keys.First();
                                AppLog.Info($"[Toggle] Fallback: device IS attached on port {_device.AttachedPort}");
                                
                                TelemetryService.Instance.TrackEvent("device_attached", new Dictionary<string, object>
                                {
                                    { "ip", target },
                                    { "busid", _device.BusId },
                                    { "vid", _device.VendorId.ToString("X4") },
                                    { "pid", _device.ProductId.ToString("X4") },
                                });
                            }
                            else
                            {
                                AppLog.Warn($"[Toggle] Attach genuinely failed: {result.ErrorMessage}");
                                // Reverts the switch. IsBusy is still true here, so the hook does
                                // not start a detach.
                                IsToggled = false;
                                
                                TelemetryService.Instance.TrackEvent("attach_failed", new Dictionary<string, object>
                                {
                                    { "ip", target },
                                    { "reason", result.ErrorMessage ?? "failed" },
                                    { "code", 1 }
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Detaching records a manual disable, which ApplyState honours by keeping the
                    // toggle off while the server reports the device unattached.
                    _device.IsManuallyDisabled = true;
                    _device.AutoAttach = false;
                    _registry.SetAutoAttach(_server.Hostname, _device.BusId, false);

                    // When no port is remembered, the local ports are looked up by Key with the
                    // same exact-match-then-first rule as the attach path.
                    int? port = _device.AttachedPort;
                    if (port == null)
                    {
                        var local = await _attachSvc.GetAttachedPortsForServerAsync(Key, default, new[] { _device });
                        var match = local.FirstOrDefault(p => p.Value == _device.BusId);
                        if (match.Value != null) port = match.Key;
                        else if (local.Count > 0) port = local.Keys.First();
                    }

                    // If no port is found, only the preferences change; the device status and
                    // transfer flag stay as they were.
                    if (port != null)
                    {
                        await _attachSvc.DetachAsync(port.Value);
                        _device.Status = DeviceStatus.Available;
                        _device.AttachedPort = null;
                        IsTransferring = false;
                        
                        TelemetryService.Instance.TrackEvent("device_detached", new Dictionary<string, object>
                        {
                            { "ip", _server.IpAddress },
                            { "cause", "manual" }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from either direction lands here. Only an attach reverts the
                // switch, because a failed detach leaves its state unknown.
                StatusLabel = ex.Message;
                if (attach) IsToggled = false;
                AppLog.Error($"[Toggle] {_device?.BusId}: {ex.Message}");
                
                TelemetryService.Instance.TrackEvent("attach_failed", new Dictionary<string, object>
                {
                    { "ip", _server.IpAddress },
                    { "reason", ex.Message },
                    { "code", -1 }
                });
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Lets outside code hold the spinner. While it is set, toggle changes are ignored and
        /// ApplyState refreshes only the display fields.
        /// </summary>
        public void SetBusy(bool busy) => IsBusy = busy;

        public void SyncFromServer(UsbIpServer server)
        {
            _server = server;
            // Only the first device on the server is shown; any others in the snapshot are
            // ignored.
            var device = server.Devices.FirstOrDefault();
            ApplyState(server, device);
        }

        /// <summary>
        /// Picks one display case in priority order: busy (display fields only), server offline, no
        /// known device, then a normal device whose server status drives the toggle.
        /// </summary>
        private void ApplyState(UsbIpServer server, UsbDevice? device)
        {
            _isSyncing = true;
            try
            {
                // A running toggle owns IsToggled, IsEnabled and StatusLabel, so they are not
                // overwritten mid-operation. A null device leaves the card as it was.
                if (IsBusy)
                {
                    // Still update device info so name/icon render correctly
                    if (device != null)
                    {
                        _device = device;
                        HasDevice  = true;
                        IsNoDevice = false;
                        IsOffline  = false;
                        DeviceIcon = device.DeviceIcon;
                        DeviceName = device.DisplayName;
                        Subtitle   = server.IpAddress;
                    }
                    return;
                }
                if (server.Status == ServerStatus.Offline)
                {
                    _device = null;
                    HasDevice  = false;
                    IsNoDevice = false;
                    IsOffline  = true;
                    DeviceIcon = "⚠\uFE0F";
                    DeviceName = "Device offline";
                    Subtitle   = "Make sure it's powered on and on the same network";
                    StatusLabel = string.Empty;
                    IsTransferring = false;
                    IsEnabled = false;
                    IsToggled = false;
                    return;
                }
                // A device in Unknown status is shown the same way as no device, with the toggle
                // off and disabled.
                if (device == null || device.Status == DeviceStatus.Unknown)
                {
                    _device = null;
                    HasDevice  = false;
                    IsNoDevice = true;
                    IsOffline  = false;
                    DeviceIcon = "\U0001F50C";
                    DeviceName = "No device plugged in";
                    Subtitle   = server.IpAddress;
                    StatusLabel = string.Empty;
                    IsTransferring = false;
                    IsEnabled = false;
                    IsToggled = false;
                    return;
                }
                _device = device;
                HasDevice  = true;
                IsNoDevice = false;
                IsOffline  = false;
                DeviceIcon = device.DeviceIcon;
                DeviceName = device.DisplayName;

                if (device.EffectiveClass == 7)
                {
                    Subtitle = $"{server.IpAddress}  ·  Print server on port 9100";
                }
                else
                {
                    Subtitle = server.IpAddress;
                }

                if (device.VendorId    != 0) _device.VendorId       = device.VendorId;
                if (device.ProductId   != 0) _device.ProductId      = device.ProductId;
                if (device.DeviceClass != 0) _device.DeviceClass    = device.DeviceClass;
                if (device.InterfaceClass != 0) _device.InterfaceClass = device.InterfaceClass;
                if (!string.IsNullOrEmpty(device.VendorName))  _device.VendorName  = device.VendorName;
                if (!string.IsNullOrEmpty(device.ProductName)) _device.ProductName = device.ProductName;

                // Attached and Busy are both checked against the server's view. Any other status
                // gives an enabled, switched-off toggle with an empty label.
                bool serverAttached = device.Status == DeviceStatus.Attached;
                bool busy           = device.Status == DeviceStatus.Busy;

                // User manually disabled — don't let server status re-enable it
                if (_device!.IsManuallyDisabled && !serverAttached)
                {
                    IsEnabled = true;  // not busy, so allow re-attach
                    StatusLabel = string.Empty;
                    IsToggled = false;
                    return;
                }

                // Outside the manual-disable case, the switch simply mirrors the server: on when
                // attached, disabled when another client has the device.
                IsToggled       = serverAttached;
                IsEnabled       = !busy;
                if (busy && device.EffectiveClass == 7)
                {
                    StatusLabel = $"In use · Network printing on {_server.IpAddress}:9100";
                }
                else
                {
                    StatusLabel = busy ? "In use by another client" : string.Empty;
                }

                // A transfer cannot be in progress without an attachment, so the flag is cleared;
                // it is left unchanged while the device is attached.
                if (!serverAttached)
                {
                    IsTransferring = false;
                }
            }
            finally
            {
                _isSyncing = false;
            }
        }

        // Server event handlers

        public void ApplyDeviceConnected(ushort vid, ushort pid, byte deviceClass, string resolvedName)
        {
            // Fills in the device from a pushed event. If no device exists yet, a placeholder with
            // a fixed bus id and Available status is created first.
            _lastEventUtc = DateTime.UtcNow;
            _isSyncing = true;
            try
            {
                if (_device == null)
                    _device = new UsbDevice { BusId = "1-1", Status = DeviceStatus.Available };

                _device.VendorId    = vid;
                _device.ProductId   = pid;
                _device.DeviceClass = deviceClass;

                // An empty resolved name keeps the previous name, so DisplayName does not go
                // blank.
                if (!string.IsNullOrEmpty(resolvedName))
                    _device.Name = resolvedName;

                HasDevice  = true;
                IsNoDevice = false;
                IsOffline  = false;
                DeviceIcon = _device.DeviceIcon;
                DeviceName = _device.DisplayName;
                StatusLabel = string.Empty;

                // A user's manual disable is kept; in that case IsEnabled stays whatever it was
                // before.
                if (!_device.IsManuallyDisabled)
                    IsEnabled = true;

                // The generated setters skip notification when the string is unchanged, so these
                // calls force the view to re-read both values anyway.
                OnPropertyChanged(nameof(DeviceIcon));
                OnPropertyChanged(nameof(DeviceName));
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Drops the device entirely, so a later toggle attempt returns immediately until a device
        /// event or sync brings one back.
        /// </summary>
        public void ApplyDeviceDisconnected()
        {
            _lastEventUtc = DateTime.UtcNow;
            _isSyncing = true;
            try
            {
                _device    = null;
                HasDevice  = false;
                IsNoDevice = true;
                IsOffline  = false;
                DeviceIcon = "\U0001F50C";
                DeviceName = "No device plugged in";
                StatusLabel = string.Empty;
                IsTransferring = false;
                IsEnabled  = false;
                IsToggled  = false;
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Marks the device attached and switches the toggle on without running ToggleAsync,
        /// because _isSyncing blocks the hook.
        /// </summary>
        public void ApplyClientConnected()
        {
            _lastEventUtc = DateTime.UtcNow;
            _isSyncing = true;
            try
            {
                if (_device != null) _device.Status = DeviceStatus.Attached;
                IsToggled   = true;
                IsEnabled   = true;
                IsBusy      = false;   // clear any loading spinner
                StatusLabel = string.Empty;
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Clears the remembered port, so a later detach has to look the port up again.
        /// </summary>
        public void ApplyClientDisconnected()
        {
            _lastEventUtc = DateTime.UtcNow;
            _isSyncing = true;
            try
            {
                if (_device != null)
                {
                    _device.Status       = DeviceStatus.Available;
                    _device.AttachedPort = null;
                }
                IsToggled   = false;
                IsEnabled   = true;
                IsBusy      = false;   // clear any loading spinner
                StatusLabel = string.Empty;
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Only sets the flag. ApplyState clears it when the device is not attached, and disconnect
        /// or offline events clear it too.
        /// </summary>
        public void ApplyTransferActive()   => IsTransferring = true;

        public void ApplyTransferComplete(long bytes, int durationSeconds) =>
            IsTransferring = false;

        // Live signal strength from heartbeat RSSI

        [ObservableProperty] private bool  _signalVisible;
        [ObservableProperty] private string _signalGlyph = "";
        [ObservableProperty] private string _signalText  = "";
        [ObservableProperty] private System.Windows.Media.Brush _signalBrush
            = System.Windows.Media.Brushes.Gray;

        /// <summary>
        /// Holds the last non-zero reading, even while it is good enough for the chip to stay
        /// hidden.
        /// </summary>
        public int SignalRssi { get; private set; }

        public void ApplyHeartbeat(int rssi)
        {
            // A zero reading is ignored, so the last signal value and chip stay as they were.
            if (rssi == 0) return;
            SignalRssi = rssi;

            // -78 dBm and better stays silent; anything below shows a warning chip.
            bool bad = rssi < -78;
            if (!bad)
            {
                SignalVisible = false;
                return;
            }

            string glyph, label;
            // Readings from -79 to -86 dBm show "Weak" with one bar; -87 and below show "Very
            // weak". For example, -80 gives Weak and -90 gives Very weak.
            if (rssi >= -86) { glyph = "▰▱▱▱"; label = "Weak"; }
            else             { glyph = "▱▱▱▱"; label = "Very weak"; }

            SignalGlyph   = glyph;
            SignalText    = $"⚠ {label} signal · {rssi} dBm";

            // Freeze so WPF can cross thread contexts safely.
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xe8, 0x11, 0x23));
            brush.Freeze();
            SignalBrush   = brush;
            SignalVisible = true;
        }
    }
}
