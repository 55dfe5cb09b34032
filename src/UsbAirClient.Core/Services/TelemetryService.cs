/*
 * Collects telemetry events in memory through one shared instance and writes them out as JSON
 * lines. TrackEvent and TrackError add entries under a lock, stamped with the MAC and firmware
 * last set by SetCurrentDevice. Initialize records a start event and starts a one-minute timer
 * that calls FlushAsync. FlushAsync swaps out the pending list and appends it to the file, and a
 * semaphore lets only one flush run at a time.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using UsbAirClient.Helpers;

namespace UsbAirClient.Services;

/// <summary>
/// Usage and error events, kept in memory and appended as JSON lines to
/// %LOCALAPPDATA%\AirUSB\telemetry.jsonl (beside debug.log) on every flush.
/// </summary>
public sealed class TelemetryService : IDisposable
{
    public static TelemetryService Instance { get; } = new();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirUSB", "telemetry.jsonl");

    private readonly object _lock = new();
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// The list is swapped for a new one on each flush rather than cleared, so events tracked
    /// during a file write land in the next batch.
    /// </summary>
    private List<Dictionary<string, object?>> _pending = new();
    private string? _mac;
    private string? _firmware;
    private Timer? _flushTimer;

    private TelemetryService() { }

    public void Initialize()
    {
        TrackEvent("app_started", new()
        {
            ["app_version"] = typeof(TelemetryService).Assembly.GetName().Version?.ToString() ?? "",
            ["os"] = RuntimeInformation.OSDescription,
        });
        // ??= keeps repeated Initialize calls from starting a second timer. The first flush comes
        // one minute after the call.
        _flushTimer ??= new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void SetCurrentDevice(string? mac, string? firmware)
    {
        // Only events tracked after this call carry the new values.
        lock (_lock) { _mac = mac; _firmware = firmware; }
    }

    public void TrackEvent(string name, Dictionary<string, object>? properties = null)
    {
        lock (_lock)
        {
            _pending.Add(new()
            {
                ["event"] = name,
                ["time"] = DateTime.UtcNow,
                ["mac"] = _mac,
                ["firmware"] = _firmware,
                ["properties"] = properties,
            });
        }
    }

    public void TrackError(string source, Exception ex) => TrackEvent("error", new()
    {
        ["source"] = source,
        ["type"] = ex.GetType().Name,
        ["message"] = ex.Message,
    });

    public async Task FlushAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            List<Dictionary<string, object?>> batch;
            lock (_lock)
            {
                // An empty queue returns here, and the finally block still releases the semaphore.
                if (_pending.Count == 0) return;
                batch = _pending;
                _pending = new();
            }
            var lines = batch.Select(e => JsonSerializer.Serialize(e)).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Errors here, such as a folder that cannot be written, are logged in the catch below
            // and not rethrown.
            await File.AppendAllLinesAsync(FilePath, lines);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Telemetry] Flush failed: " + ex.Message);
        }
        finally { _fileLock.Release(); }
    }

    public void Dispose()
    {
        _flushTimer?.Dispose();
        _flushTimer = null;
    }
}
