/*
 * Creates a Windows printer queue, through a PowerShell command, that sends jobs straight to a
 * hub's raw print port. EnsureInstalledAsync first records each host and printer pair. It then
 * builds one script that adds the TCP port and the queue only when they do not already exist, runs
 * it in a hidden window and logs the outcome. Failures of the PowerShell run are logged rather
 * than thrown.
 */
using System.Diagnostics;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

/// <summary>
/// Makes sure Windows has a printer queue for a hub's printer, which the hub serves as a
/// raw print server on port 9100.
/// </summary>
public class PrinterInstallService
{
    private const int RawPrintPort = 9100;
    private readonly UsbIdDatabase _usbIds;
    /// <summary>
    /// Holds the host and VidPidDisplay pairs already attempted. Access is guarded by locking the
    /// set itself, because polls of several hubs can call in concurrently.
    /// </summary>
    private readonly HashSet<string> _handled = new();

    public PrinterInstallService(UsbIdDatabase usbIds)
    {
        _usbIds = usbIds;
    }

    public async Task EnsureInstalledAsync(string host, UsbDevice printer)
    {
        lock (_handled)
        {
            // The pair is recorded before the script runs, so each host and printer is attempted
            // at most once per process, whether or not the install succeeds.
            if (!_handled.Add($"{host}/{printer.VidPidDisplay}")) return;
        }

        var name = _usbIds.Resolve(printer.VendorId, printer.ProductId);
        if (name.Length == 0) name = printer.DisplayName;
        // Every value spliced into the script goes through Quote, which wraps it in single quotes
        // and doubles any inner ones. A name like Lab's Printer therefore becomes 'Lab''s Printer
        // (Air USB)' and stays a single PowerShell literal.
        name = Quote(name + " (Air USB)");
        var port = Quote($"AirUSB_{host}");
        var script =
            $"if (-not (Get-Printer -Name {name} -ErrorAction SilentlyContinue)) {{ " +
            $"if (-not (Get-PrinterPort -Name {port} -ErrorAction SilentlyContinue)) {{ " +
            $"Add-PrinterPort -Name {port} -PrinterHostAddress {Quote(host)} -PortNumber {RawPrintPort} }}; " +
            $"Add-Printer -Name {name} -DriverName 'Generic / Text Only' -PortName {port} }}";

        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi)!;
            // Standard error is read concurrently with standard output so that neither pipe can
            // fill up and stall the process. Its text is awaited only when the exit code is
            // non-zero.
            var stderr = process.StandardError.ReadToEndAsync();
            await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode == 0)
                AppLog.Info($"[Printer] Queue {name} ready on {host}:{RawPrintPort}");
            else
                AppLog.Warn($"[Printer] Installing {name} failed (exit {process.ExitCode}): {(await stderr).Trim()}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Printer] Installing {name} failed: {ex.Message}");
        }
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
