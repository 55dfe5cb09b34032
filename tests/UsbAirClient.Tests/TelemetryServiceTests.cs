/*
 * Tracks one event through the TelemetryService singleton, flushes it, and finds it as a JSON line
 * in telemetry.jsonl under local application data. The line must carry the current device's MAC
 * and firmware along with the given properties.
 */
using System.Text.Json;
using UsbAirClient.Services;
using Xunit;

namespace UsbAirClient.Tests;

public class TelemetryServiceTests
{
    [Fact]
    public async Task FlushAsync_AppendsEventWithDeviceAndProperties()
    {
        // A unique name lets the test find its own line in a file that other runs also append to.
        var name = "test_event_" + Guid.NewGuid().ToString("N");
        var telemetry = TelemetryService.Instance;
        telemetry.SetCurrentDevice("24-6F-28-3F-2A-10", "6.5.1");
        telemetry.TrackEvent(name, new() { ["printer"] = "LBP2900", ["job_bytes"] = 52000L });
        await telemetry.FlushAsync();

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AirUSB", "telemetry.jsonl");
        string text;
        // FileShare.ReadWrite lets the file open even while the service still has it open for
        // writing.
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            text = reader.ReadToEnd();
        // Single fails if the event was written twice or not at all.
        using var doc = JsonDocument.Parse(text.Split('\n').Single(l => l.Contains(name)));
        var root = doc.RootElement;
        Assert.Equal(name, root.GetProperty("event").GetString());
        Assert.Equal("24-6F-28-3F-2A-10", root.GetProperty("mac").GetString());
        Assert.Equal("6.5.1", root.GetProperty("firmware").GetString());
        var props = root.GetProperty("properties");
        Assert.Equal("LBP2900", props.GetProperty("printer").GetString());
        Assert.Equal(52000, props.GetProperty("job_bytes").GetInt64());
    }
}
