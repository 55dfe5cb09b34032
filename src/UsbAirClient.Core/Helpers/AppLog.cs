using System;
using System.IO;

namespace UsbAirClient.Helpers;

/// <summary>
/// Always-on diagnostic log shared by every layer — Models, Services, Helpers.
/// Writes to a fixed, predictable path (%LOCALAPPDATA%\AirUSB\debug.log).
/// </summary>
public static class AppLog
{
    // AirUSB\debug.log — a predictable, human-findable location.
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AirUSB");

    static readonly object _lock = new();

    /// <summary>
    /// LogPath holds only the folder until here. The folder is created before the file name is
    /// appended, so File.AppendAllText can create debug.log inside it.
    /// </summary>
    static AppLog()
    {
        Directory.CreateDirectory(LogPath);
        LogPath = Path.Combine(LogPath, "debug.log");
        // Truncate a log that has grown past ~1 MB so the file stays small and relevant.
        try
        {
            var fi = new FileInfo(LogPath);
            // Past 1,000,000 bytes, the whole file is replaced by a single marker line, with no
            // rotation. This check runs only once per process, so the log can grow during a long
            // session.
            if (fi.Exists && fi.Length > 1_000_000)
                File.WriteAllText(LogPath, $"=== Log truncated at startup {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}");
        }
        catch { /* never let log housekeeping throw */ }
        // This runs through Write, so the startup line lands after any truncation marker.
        Info("=== Air USB started — log: " + LogPath + " ===");
    }

    public static void Info(string msg) => Write("INF", msg);
    public static void Warn(string msg) => Write("WRN", msg);

    public static void Error(string msg, Exception? ex = null)
    {
        Write("ERR", ex == null ? msg : $"{msg} — {ex.GetType().Name}: {ex.Message}");
        // First stack frame only, to keep the log readable.
        var stackTrace = ex?.StackTrace;
        // StackTrace is null for an exception that was never thrown. Splitting on '\n' keeps the
        // first frame, and Trim removes the trailing '\r'.
        if (stackTrace != null)
            Write("   ", stackTrace.Split('\n')[0].Trim());
    }

    static void Write(string level, string msg)
    {
        // Lines carry time of day only; the date appears only in the truncation marker.
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
        // Shared lock — this method is reachable from every layer, including non-UI threads.
        lock (_lock)
        {
            try { File.AppendAllText(LogPath, line); }
            catch { /* never let logging throw */ }
        }
    }
}
