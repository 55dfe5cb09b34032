/*
 * Bootstraps the tray client. OnStartup claims a named mutex so only one instance runs, then hooks
 * unhandled-exception logging and telemetry. It refuses to continue unless a USB/IP virtual host
 * controller service is running. Once that check passes, it builds the services, shares them
 * between MainViewModel and the long-lived fields, re-registers the auto-start task and starts
 * discovery. OnExit disposes those fields, flushes telemetry and releases the mutex only if this
 * process created it.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using UsbAirClient.Helpers;
using UsbAirClient.Services;
using UsbAirClient.ViewModels;

namespace UsbAirClient;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex; ReleaseMutex on a mutex the thread does not
    /// own throws, so OnExit checks this first.
    /// </summary>
    private bool _ownsMutex;
    private TrayIconManager? _trayManager;
    private MdnsDiscoveryService? _mdns;
    private UdpDiscoveryService? _udp;
    private ReconnectService? _reconnect;
    private UdpEventListenerService? _eventListener;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single-instance enforcement — must run before anything else
        _singleInstanceMutex = new Mutex(true, "UsbAir_SingleInstance", out bool isFirstInstance);
        _ownsMutex = isFirstInstance;
        // A second launch informs the user and exits before any handler, service or window exists,
        // so OnExit only disposes its mutex handle.
        if (!isFirstInstance)
        {
            MessageBox.Show(
                "Air USB is already running.\nCheck the system tray.",
                "Already Running", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Catch unhandled exceptions — report and log them
        DispatcherUnhandledException += (s, ev) =>
        {
            TelemetryService.Instance.TrackError("DispatcherUnhandledException", ev.Exception);
            AppLog.Error("Unhandled Dispatcher Exception", ev.Exception);
            // The flush is capped at two seconds so a stalled upload cannot hang the crash path,
            // and any flush failure is swallowed.
            try { TelemetryService.Instance.FlushAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
        {
            if (ev.ExceptionObject is Exception ex)
            {
                TelemetryService.Instance.TrackError("UnhandledException", ex);
                AppLog.Error("Unhandled AppDomain Exception", ex);
                try { TelemetryService.Instance.FlushAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
            }
        };
        TelemetryService.Instance.Initialize();
        // Ensure status icons exist before any UI component resolves relative paths.
        // This is critical for shortcut/taskbar launches where cwd may not be app folder.
        IconBootstrap.EnsureIconsExist();

        // Pre-flight: check USB/IP driver is actually installed before proceeding
        if (!CheckVhciDriver())
        {
            TelemetryService.Instance.TrackEvent("driver_check_failed");
            // Flushes the failure event before shutting down, waiting at most three seconds.
            try { TelemetryService.Instance.FlushAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
            // Look for bundled installer alongside the app
            string usbipPath = Path.Combine(AppContext.BaseDirectory, "Tools", "usbip.exe");
            // Also check repo Installer/drivers layout
            if (!File.Exists(usbipPath))
                usbipPath = Path.Combine(AppContext.BaseDirectory, "..", "Installer", "drivers", "usbip.exe");
            string? installerPath = File.Exists(usbipPath) ? usbipPath : null;
            new DriverCheckDialog(installerPath).ShowDialog();
            Shutdown();
            return;
        }

        // Build services
        var registryService = new RegistryService();
        var usbIdDatabase = new UsbIdDatabase();
        var protocolService = new UsbIpProtocolService(usbIdDatabase);
        var attachService = new UsbIpAttachService(registryService);
        var printerService = new PrinterInstallService(usbIdDatabase);
        _mdns = new MdnsDiscoveryService();
        _udp = new UdpDiscoveryService();
        _reconnect = new ReconnectService(protocolService, attachService, registryService, printerService);

        _eventListener = new UdpEventListenerService();

        // Register auto-start task every launch — keeps exe path always current
        // (handles reinstall to a different directory)
        try
        {
            // MainModule gives the running exe's path, so the task tracks wherever the app now
            // lives; any failure is only logged and startup continues.
            string execPath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!;
            registryService.RegisterStartupTask(execPath);
            AppLog.Info("[Startup] Registered auto-start task → " + execPath);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Startup] Task registration failed: " + ex.Message);
        }

        // The same service instances go to the view model and to the fields that OnExit disposes.
        var vm = new MainViewModel(_mdns, _udp, protocolService, attachService, registryService, _reconnect, _eventListener, usbIdDatabase);
        var window = new MainWindow { DataContext = vm };

        // Don't show window if launched with --minimized (auto-start)
        bool startMinimized = e.Args.Contains("--minimized");
        // With --minimized the window stays hidden and the app is reached through the tray icon;
        // discovery still starts either way.
        if (!startMinimized)
            window.ShowAboveTray();

        _trayManager = new TrayIconManager(window, vm);
        vm.StartDiscoveryCommand.Execute(null);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon goes first, then the network services; telemetry is flushed for at most
        // three seconds before it is disposed.
        _trayManager?.Dispose();
        _eventListener?.Dispose();
        _mdns?.Dispose();
        _reconnect?.Dispose();
        try { TelemetryService.Instance.FlushAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
        TelemetryService.Instance.Dispose();
        if (_ownsMutex)
            _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }


    /// <summary>
    /// Returns true as soon as either service name reports RUNNING through sc.exe query. A stopped
    /// service, a missing service or a query that throws just moves on to the next name, so false
    /// comes only after both names fail.
    /// </summary>
    private static bool CheckVhciDriver()
    {
        foreach (string svc in new[] { "usbip_vhci", "vhci_ux" })
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"query {svc}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(startInfo)!;
                // Output is read to the end before waiting, so a full redirected pipe cannot block
                // the child; the wait itself is capped at three seconds.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                // A case-insensitive text match: STATE plus RUNNING counts as running, STATE alone
                // as installed but stopped, and no STATE as not found.
                if (output.Contains("STATE", StringComparison.OrdinalIgnoreCase) &&
                    output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Info($"[DriverCheck] {svc} is RUNNING — driver OK");
                    return true;
                }
                else if (output.Contains("STATE", StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Warn($"[DriverCheck] {svc} found but NOT running — trying next. Output: {output.Trim()}");
                    continue;
                }
                else
                {
                    AppLog.Info($"[DriverCheck] {svc} not found (sc exit={p.ExitCode}) — trying next");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[DriverCheck] sc.exe query for {svc} threw: {ex.Message}");
            }
        }
        AppLog.Warn("[DriverCheck] Neither usbip_vhci nor vhci_ux service is running — driver not installed or stopped");
        return false;
    }
}
