namespace UsbAirClient.Models;

/// <summary>
/// A live event datagram from a hub (UDP 3242), e.g. DEVICE_CONNECTED or HEARTBEAT.
/// </summary>
public class AirUsbEvent
{
    public string SourceIp { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public ushort VendorId { get; set; }
    public ushort ProductId { get; set; }
    public byte DeviceClass { get; set; }
    public long JobBytes { get; set; }
    public int JobDurationSeconds { get; set; }

    /// <summary>Every field of the datagram: whole numbers as long, other numbers as double.</summary>
    public Dictionary<string, object> TelemetryData { get; set; } = new();
}
