/*
 * Lists, attaches and detaches remote USB devices by running the usbip.exe command-line tool as a
 * child process and parsing its text output. Because `usbip port` output may not include a bus id,
 * every successful attach is also recorded in two in-memory maps under one lock: "server:busId" to
 * port, and port to server. GetAttachedPortsAsync parses the live port list first and falls back
 * to those maps when parsing finds nothing. GetAttachedPortsForServerAsync filters that list by
 * owner, using the tracked owner, a "server:" prefix or a VID:PID match. RunAsync is the single
 * launch path, and it turns a start failure, a timeout or a cancellation into exit code -1 with a
 * reason string.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

public partial class UsbIpAttachService
{
    private readonly RegistryService _registry;
    // Track attached devices in memory: busId → port
    private readonly Dictionary<string, int> _attachedDevices = new();
    /// <summary>
    /// Guards both tracking dictionaries; every read or write of either map in this class takes
    /// this lock, and no await happens while it is held.
    /// </summary>
    private readonly object _trackLock = new();
    // Maps virtual port → server IP for ownership tracking when usbip port can't show bus_id
    private readonly Dictionary<int, string> _portToServer = new();
    /// <summary>
    /// Holds stdout, a newline and stderr from the latest `usbip port` run that completed. The
    /// raw-output parsers read it, so they see the previous run's text if the latest query returned
    /// before running usbip.exe.
    /// </summary>
    public string LastPortRawOutput { get; private set; } = string.Empty;

    public UsbIpAttachService(RegistryService registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Attaches a remote USB device to the local machine using usbip.exe.
    /// Requires Administrator privilege.
    /// </summary>
    public async Task<AttachResult> AttachAsync(string serverIp, string busId, CancellationToken ct = default)
    {
        var exe = FindUsbIpExe();
        if (exe is null)
            return AttachResult.Fail("usbip.exe not found. Check Settings → usbip.exe path.");

        // Null server or bus id become empty arguments. On a 20 s timeout RunAsync returns exit -1
        // with "Timed out after 20s" in the stderr slot.
        var (exitCode, stdout, stderr) = await RunAsync(exe, new[] { "attach", "-r", serverIp ?? string.Empty, "-b", busId ?? string.Empty }, ct, timeoutMs: 20_000);

        if (exitCode == 0)
        {
            // usbip.exe attach outputs "port N attached" — parse it
            var match = PortNumberRegex().Match(stdout + stderr);
            // Output such as "port 3 attached" gives 3; with no "Port N" text the port is -1. A -1
            // entry stays in _attachedDevices but never enters _portToServer.
            int port = match.Success ? int.Parse(match.Groups[1].Value) : -1;

            // Track it in memory since usbip.exe can't report bus_id
            var deviceKey = $"{serverIp}:{busId}";
            // Attaching the same server:busId again overwrites its port; the port→server entry is
            // only written for a known port.
            lock (_trackLock) { _attachedDevices[deviceKey] = port; if (port >= 0) _portToServer[port] = serverIp; }
            AppLog.Info($"[AttachSvc] Attached {deviceKey} on port {port} (tracked in memory)");

            // An unknown port becomes Ok(null) rather than -1.
            return AttachResult.Ok(port >= 0 ? port : null);
        }

        var combined = (stdout + stderr).ToLowerInvariant();
        // Busy detection only runs on a non-zero exit and checks both streams case-insensitively,
        // so it is tested before the generic failure paths.
        if (combined.Contains("device busy") || combined.Contains("already used") || combined.Contains("in use"))
            return AttachResult.Busy();

        // For exit -1 this is RunAsync's own text, such as "Timed out after 20s" (classified
        // Transient) or "Cancelled" (User), so it is returned without an exit-code prefix.
        var reason = stderr.Trim();

        // Timeout / internal error (exit -1): return a fail with the reason already in the message.
        if (exitCode == -1)
            return AttachResult.Fail(reason, AttachResult.ClassifyError(reason));

        // Any other failure gets a prefix, for example "usbip.exe failed (exit 1): <stderr>", and
        // is classified by the stderr text alone.
        return AttachResult.Fail($"usbip.exe failed (exit {exitCode}): {reason}", AttachResult.ClassifyError(reason));
    }

    /// <summary>Detach by virtual port number.</summary>
    public async Task<bool> DetachAsync(int port, CancellationToken ct = default)
    {
        var exe = FindUsbIpExe();
        if (exe is null) return false;

        var (exitCode, _, _) = await RunAsync(exe, new[] { "detach", "-p", port.ToString() }, ct, timeoutMs: 10_000);
        if (exitCode == 0)
        {
            // Tracking changes only after exit 0, so a failed detach keeps its entries. Every
            // busId key mapped to this port is removed, not just the first.
            lock (_trackLock)
            {
                // Remove from in-memory tracking
                var keysToRemove = _attachedDevices.Where(kv => kv.Value == port).Select(kv => kv.Key).ToList();
                foreach (var k in keysToRemove) _attachedDevices.Remove(k);
                _portToServer.Remove(port);
            }
            AppLog.Info($"[AttachSvc] Detached port {port}");
        }

        return exitCode == 0;
    }

    /// <summary>Returns all currently attached ports as a map of portNumber → bus_id.</summary>
    public async Task<Dictionary<int, string>> GetAttachedPortsAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<int, string>();
        var exe = FindUsbIpExe();
        if (exe is null)
        {
            AppLog.Warn("[AttachSvc] GetAttachedPorts: usbip.exe not found");
            // Without an executable, the in-memory view is the only source.
            return GetInMemoryPorts();
        }

        string stdout;
        int exitCode;
        string stderr;
        string combined;
        try
        {
            (exitCode, stdout, stderr) = await RunAsync(exe, new[] { "port" }, ct, timeoutMs: 5000);
            combined = stdout + "\n" + stderr;
            LastPortRawOutput = combined;
            AppLog.Info($"[AttachSvc] usbip port exit={exitCode} stdout='{stdout.Trim()}' stderr='{stderr.Trim()}'");
        }
        catch (Exception ex)
        {
            AppLog.Error($"[AttachSvc] usbip port threw: {ex.GetType().Name}: {ex.Message}");
            // Only exceptions other than start failure or cancellation reach this point;
            // LastPortRawOutput keeps its earlier value.
            return GetInMemoryPorts();
        }

        // Pattern 1: "usbip://server/BUSID" format (some builds)
        foreach (Match m in PortLineRegex().Matches(combined))
        {
            // Ports found in this format carry a plain bus id with no server prefix, for example
            // "1-1.2".
            if (int.TryParse(m.Groups[1].Value, out int port))
            {
                var busId = m.Groups[2].Value.Trim();
                result[port] = busId;
                AppLog.Info($"[AttachSvc] Parsed: port={port} busId={busId}");
            }
        }

        // The in-use lines are only consulted when the URL format produced nothing.
        if (result.Count == 0)
        {
            // Also check for "<Device in Use>" to at least confirm the port is occupied
            foreach (Match m in PortInUseRegex().Matches(combined))
            {
                if (int.TryParse(m.Groups[1].Value, out int port))
                {
                    // Find which bus-id this port belongs to from in-memory tracking
                    string busIdKey;
                    // Lookup order: the tracked key with this exact port, then any tracked key
                    // whose port was unknown (-1), then "unknown". Tracked keys have the form
                    // "server:busId".
                    lock (_trackLock)
                        busIdKey = _attachedDevices.FirstOrDefault(kv => kv.Value == port).Key
                                   ?? _attachedDevices.FirstOrDefault(kv => kv.Value < 0).Key ?? "unknown";
                    result[port] = busIdKey;
                    AppLog.Info($"[AttachSvc] Port {port} is in use (bus-id unknown, using tracked: {busIdKey})");
                }
            }
        }

        if (result.Count > 0)
            return result;

        // If usbip port explicitly says no devices, respect that and clear stale tracking
        if (combined.Contains("Imported USB devices", StringComparison.OrdinalIgnoreCase))
        {
            // The header is present but no port was parsed, so this is read as no attached
            // devices. Both maps are cleared and an empty result is returned instead of the memory
            // view.
            lock (_trackLock)
            {
                if (_attachedDevices.Count > 0)
                {
                    AppLog.Info("[AttachSvc] usbip port shows no devices — clearing stale in-memory tracking: " +
                                string.Join(", ", _attachedDevices.Select(kv => $"{kv.Key}={kv.Value}")));
                    _attachedDevices.Clear();
                }
                _portToServer.Clear();
            }
            return result;
        }

        // Empty output falls back silently; only non-blank output is logged as unexpected.
        if (!string.IsNullOrWhiteSpace(stdout.Trim()) || !string.IsNullOrWhiteSpace(stderr.Trim()))
            AppLog.Warn($"[AttachSvc] usbip port had unexpected output. Falling back to in-memory tracking.");

        // Last resort: return in-memory tracking
        return GetInMemoryPorts();
    }

    /// <summary>
    /// Returns attached ports belonging to serverIp, using in-memory ownership tracking and VID:PID matching against the usbip port list.
    /// </summary>
    public async Task<Dictionary<int, string>> GetAttachedPortsForServerAsync(string serverIp, CancellationToken ct = default, IReadOnlyList<UsbDevice>? serverDevices = null)
    {
        // Runs a fresh port query, which also refreshes LastPortRawOutput before it is parsed for
        // VID:PID.
        var allAttached = await GetAttachedPortsAsync(ct);
        var result = new Dictionary<int, string>();

        // Also parse VID:PID from the raw port output
        var portVidPid = ParsePortVidPid(LastPortRawOutput);

        // Three ownership tests run in order, and each later test runs only if the earlier ones
        // failed.
        foreach (var (port, busId) in allAttached)
        {
            bool isOurs = false;

            // 1. Port is in our tracked in-memory map
            lock (_trackLock)
            {
                if (_portToServer.TryGetValue(port, out var srv) && srv == serverIp)
                    isOurs = true;
            }

            // 2. Our server's bus_id cached as key (bypasses VID filter)
            if (!isOurs && busId.StartsWith(serverIp + ":"))
                isOurs = true;

            // 3. VID:PID match against serverDevices for external tools (VMware, etc.)
            if (!isOurs && serverDevices != null && portVidPid.TryGetValue(port, out var vp))
            {
                // This matches any attached port whose VID:PID equals one of the server's exported
                // devices, even one attached by another tool.
                isOurs = serverDevices.Any(d => d.VendorId == vp.VId && d.ProductId == vp.PId);
                if (isOurs)
                    AppLog.Info($"[AttachSvc] Port {port} matched to {serverIp} via VID:PID {vp.VId:X4}:{vp.PId:X4}");
            }

            if (isOurs)
            {
                var strippedBusId = busId.Contains(':') ? busId[(busId.IndexOf(':') + 1)..] : busId;
                result[port] = strippedBusId;
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the port output line by line: a "Port N:" header selects the current port, and a later
    /// "(xxxx:yyyy)" line in that block supplies its hex VID and PID.
    /// </summary>
    private static Dictionary<int, (int VId, int PId)> ParsePortVidPid(string output)
    {
        var result = new Dictionary<int, (int, int)>();
        if (string.IsNullOrEmpty(output)) return result;
        int currentPort = -1;
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim();
            var hdr = Regex.Match(t, @"Port\s+(\d+):");
            if (hdr.Success) { currentPort = int.Parse(hdr.Groups[1].Value); continue; }
            // Lines before the first header are ignored.
            if (currentPort >= 0)
            {
                var vp = VidPidFromPortRegex().Match(t);
                if (vp.Success)
                {
                    // Hex parse, for example "(abcd:1234)" gives (0xABCD, 0x1234). A later match
                    // within the same block overwrites the earlier one.
                    var vid = Convert.ToInt32(vp.Groups[1].Value, 16);
                    var pid = Convert.ToInt32(vp.Groups[2].Value, 16);
                    result[currentPort] = (vid, pid);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the port→key view from tracking. Keys keep their "server:busId" form, so callers get
    /// the prefixed id.
    /// </summary>
    private Dictionary<int, string> GetInMemoryPorts()
    {
        lock (_trackLock)
        {
            if (_attachedDevices.Count > 0)
                AppLog.Info("[AttachSvc] In-memory tracking: " +
                    string.Join(", ", _attachedDevices.Select(kv => $"{kv.Key}={kv.Value}")));
            // busId key → port number value → invert to port → busId for compatibility
            var result = new Dictionary<int, string>();
            foreach (var kv in _attachedDevices)
            {
                // Entries with unknown port -1 are left out. If two keys share a port, the one
                // enumerated last wins.
                if (kv.Value >= 0) result[kv.Value] = kv.Key;
            }
            return result;
        }
    }

    /// <summary>
    /// Returns the first existing candidate from DefaultPaths in order.
    /// </summary>
    private string? FindUsbIpExe()
    {
        foreach (var candidate in DefaultPaths)
        {
            // The bare name is returned without a file check, so a missing tool surfaces later as
            // RunAsync's Win32Exception result with exit -1.
            if (candidate == "usbip.exe") return candidate; // rely on PATH
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(
        string exe, IReadOnlyList<string> args, CancellationToken ct, int timeoutMs = 10_000)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument separately, so values with spaces stay single
        // arguments.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = psi };

        // Throws Win32Exception synchronously if the exe can't be found/started
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The native error code and the path are kept in the reason so callers and
            // ClassifyError can see them.
            return (-1, string.Empty, $"Win32Exception (code {ex.NativeErrorCode}): {ex.Message} (File: {exe})");
        }

        // The timeout clock starts only after the process has launched. The linked token fires on
        // either the caller's cancellation or the timeout.
        using var timeoutCts = new CancellationTokenSource(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // Both pipes are drained concurrently before waiting for exit, so a child that fills one
        // pipe cannot block while the other is being awaited.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(linked.Token);
        var stderrTask = process.StandardError.ReadToEndAsync(linked.Token);

        try
        {
            await process.WaitForExitAsync(linked.Token);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return (process.ExitCode, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            // Kill is best effort; the process may already have exited.
            try { process.Kill(); } catch { }
            // The timeout source tells the two causes apart: a 5000 ms limit gives "Timed out
            // after 5s", while a caller cancellation gives "Cancelled".
            var reason = timeoutCts.IsCancellationRequested ? $"Timed out after {timeoutMs / 1000}s" : "Cancelled";
            AppLog.Warn($"[AttachSvc] {exe} {string.Join(" ", args)}: {reason}");
            return (-1, string.Empty, reason);
        }
    }

    // Source-generated regex to avoid per-call compilation cost
    [GeneratedRegex(@"Port\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex PortNumberRegex();

    [GeneratedRegex(@"Port\s+(\d+).*?usbip://[^/\s]+/([\d]+-[\d.]+)", RegexOptions.Singleline)]
    private static partial Regex PortLineRegex();

    /// <summary>
    /// Matches "Port N: &lt;Device in Use&gt;" lines, case-insensitively.
    /// </summary>
    [GeneratedRegex(@"Port\s+(\d+):\s*<Device in Use>", RegexOptions.IgnoreCase)]
    private static partial Regex PortInUseRegex();

    /// <summary>
    /// Captures exactly four hex digits on each side of the colon inside parentheses, so any match
    /// fits in a ushort.
    /// </summary>
    [GeneratedRegex(@"\(([0-9a-fA-F]{4}):([0-9a-fA-F]{4})\)")]
    private static partial Regex VidPidFromPortRegex();

    /// <summary>
    /// Parse VID, PID, and friendly device name from the last `usbip port` output.
    /// Returns (vid, pid, deviceName). deviceName is "Vendor CLASS/SUBCLASS/PROTOCOL" from the output.
    /// </summary>
    public (ushort vid, ushort pid, string deviceName) ParseDeviceInfoFromPortOutput()
    {
        // VID and PID come from the first "(xxxx:yyyy)" anywhere in the last output, so only the
        // first listed device is described.
        var output = LastPortRawOutput;
        if (string.IsNullOrWhiteSpace(output)) return (0, 0, string.Empty);

        // Look for the (XXXX:YYYY) pattern in any line
        var match = VidPidFromPortRegex().Match(output);
        ushort vid = 0, pid = 0;
        if (match.Success)
        {
            ushort.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, null, out vid);
            ushort.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, null, out pid);
        }

        // Second line of host port block: "  <spec> : Vendor SUBCLASS DESC (VID:PID) ..."
        var deviceName = string.Empty;
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim();
            // The name comes from the first line that has both a colon and a VID:PID, and the loop
            // stops there even when that line has no " : ".
            if (t.Contains(':') && VidPidFromPortRegex().IsMatch(t))
            {
                // "1-1 : Virtualbox Remote USB Device (0461:4e22)"
                var colonIdx = t.IndexOf(" : ", StringComparison.Ordinal);
                if (colonIdx > 0)
                {
                    var busPart = t[..colonIdx].Trim();
                    var namePart = t[(colonIdx + 3)..].Trim();
                    // Strip VID:PID part from name
                    namePart = VidPidFromPortRegex().Replace(namePart, "").Trim();
                    // For "1-1 : Foo Device (abcd:1234)" this gives "1-1 Foo Device". When the
                    // name part is exactly "unknown product", only "1-1" is used.
                    deviceName = namePart != "unknown product" ? $"{busPart} {namePart}" : busPart;
                }
                break;
            }
        }

        return (vid, pid, deviceName);
    }

    /// <summary>
    /// Searched in order: the app's own Tools folder, the Program Files install, then fixed
    /// usbip-win locations, then PATH.
    /// </summary>
    private static readonly string[] DefaultPaths = new[]
    {
        Path.Combine(AppContext.BaseDirectory, "Tools", "usbip.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "UsbAir", "Tools", "usbip.exe"),
        @"C:\Program Files\usbip-win\usbip.exe",
        @"C:\Program Files (x86)\usbip-win\usbip.exe",
        @"C:\Tools\usbip-win\usbip.exe",
        "usbip.exe", // rely on PATH as last resort
    };
}

/// <summary>
/// Immutable outcome of an attach. Success, IsBusy and ErrorClass let callers decide whether to
/// retry without parsing the message.
/// </summary>
public sealed class AttachResult
{
    public bool Success { get; private init; }
    public bool IsBusy { get; private init; }
    public int? Port { get; private init; }
    public string? ErrorMessage { get; private init; }
    public AttachErrorClass ErrorClass { get; private init; } = AttachErrorClass.Unknown;

    public static AttachResult Ok(int? port) => new() { Success = true, Port = port };
    /// <summary>
    /// Busy carries no message; it is classed as Expected.
    /// </summary>
    public static AttachResult Busy() => new() { Success = false, IsBusy = true, ErrorClass = AttachErrorClass.Expected };
    public static AttachResult Fail(string msg, AttachErrorClass cls = AttachErrorClass.Unknown) =>
        new() { Success = false, ErrorMessage = msg, ErrorClass = cls };

    /// <summary>
    /// Checks run in order and the first match wins. Driver and service text counts as Fatal before
    /// any network wording, so "network driver" gives Fatal; anything unmatched gives Unknown.
    /// </summary>
    public static AttachErrorClass ClassifyError(string reason)
    {
        var lower = reason.ToLowerInvariant();
        if (lower.Contains("vhci driver is not loaded") ||
            lower.Contains("driver") ||
            lower.Contains("no such service") ||
            lower.Contains("not loaded"))
            return AttachErrorClass.Fatal;

        if (lower.Contains("cancelled") || lower.Contains("canceled"))
            return AttachErrorClass.User;

        if (lower.Contains("busy") || lower.Contains("already attached") || lower.Contains("already used"))
            return AttachErrorClass.Expected;

        if (lower.Contains("unreachable") ||
            lower.Contains("connection refused") ||
            lower.Contains("timed out") ||
            lower.Contains("timeout") ||
            lower.Contains("network") ||
            lower.Contains("connection reset"))
            return AttachErrorClass.Transient;

        return AttachErrorClass.Unknown;
    }
}
