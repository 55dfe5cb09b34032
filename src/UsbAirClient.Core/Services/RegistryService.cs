/*
 * Stores per-device auto-attach choices as DWORD values under the current user's registry key, and
 * registers a log-on task through schtasks. On systems other than Windows the setter does nothing
 * and the getter reports true.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace UsbAirClient.Services;

/// <summary>
/// The user's auto-attach choice per hub and device (HKCU\Software\AirUSB\AutoAttach),
/// and the Task Scheduler task that starts Air USB at log-on.
/// </summary>
public class RegistryService
{
    private const string AutoAttachKey = @"Software\AirUSB\AutoAttach";

    public void SetAutoAttach(string hostname, string busId, bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(AutoAttachKey);
        // The value name is hostname/busId, e.g. hub.local/1-1, holding 1 for on and 0 for off.
        // CreateSubKey creates the key when it is missing.
        key.SetValue($"{hostname}/{busId}", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public bool GetAutoAttach(string hostname, string busId)
    {
        if (!OperatingSystem.IsWindows()) return true;
        using var key = Registry.CurrentUser.OpenSubKey(AutoAttachKey);
        // Defaults to true. Only a stored integer 0 turns auto-attach off; a missing key, a
        // missing value or a non-integer value all count as on.
        return key?.GetValue($"{hostname}/{busId}") is not int value || value != 0;
    }

    /// <summary>Starts the program elevated at log-on (usbip attach needs Administrator).</summary>
    public void RegisterStartupTask(string execPath)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // /F replaces an existing task of the same name, and the action passes --minimized after
        // the quoted program path.
        foreach (var arg in new[] { "/Create", "/F", "/TN", "Air USB", "/SC", "ONLOGON", "/RL", "HIGHEST", "/TR", $"\"{execPath}\" --minimized" })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit throws, carrying the tool's combined output and error text.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"schtasks exited {process.ExitCode}: {output.Trim()}");
    }
}
