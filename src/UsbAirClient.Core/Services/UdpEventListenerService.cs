/*
 * Binds UDP 3242 on all interfaces and turns each datagram into an AirUsbEvent on a background
 * loop. Start opens the socket once and launches the loop. Dispose cancels the token and closes
 * the socket, and either step ends the loop. Each datagram must be a JSON object with a string
 * event field. Its scalar fields are copied into TelemetryData, and the known ones are lifted into
 * typed properties before EventReceived is raised from the receive loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

/// <summary>
/// Listens for the hubs' live event datagrams, one JSON object each, on UDP 3242.
/// </summary>
public sealed class UdpEventListenerService : IDisposable
{
    public const int EventPort = 3242;

    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _client;

    public event EventHandler<AirUsbEvent>? EventReceived;

    public void Start()
    {
        // A second Start is ignored, so the port is bound only once per instance.
        if (_client != null) return;
        _client = new UdpClient(new IPEndPoint(IPAddress.Any, EventPort));
        AppLog.Info($"[Events] Listening on UDP {EventPort}");
        _ = Task.Run(() => ReceiveLoopAsync(_client, _cts.Token));
    }

    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            // A socket error on one receive is logged and the loop keeps listening. Cancellation
            // or a disposed socket ends the loop quietly.
            try { received = await client.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex)
            {
                AppLog.Warn("[Events] Receive failed: " + ex.Message);
                continue;
            }

            var evt = Parse(received.Buffer);
            if (evt == null)
            {
                AppLog.Warn($"[Events] Skipped malformed datagram from {received.RemoteEndPoint.Address}");
                continue;
            }
            evt.SourceIp = received.RemoteEndPoint.Address.ToString();
            EventReceived?.Invoke(this, evt);
        }
    }

    private static AirUsbEvent? Parse(byte[] datagram)
    {
        try
        {
            using var doc = JsonDocument.Parse(datagram);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("event", out var type) || type.ValueKind != JsonValueKind.String)
                return null;

            var evt = new AirUsbEvent { EventType = type.GetString()! };
            foreach (var field in doc.RootElement.EnumerateObject())
            {
                // Integers that fit in 64 bits are boxed as long and all other numbers as double,
                // e.g. 3 becomes 3L and 2.5 stays 2.5. Null, array and object values are dropped.
                // The event field itself is copied too.
                object? value = field.Value.ValueKind switch
                {
                    JsonValueKind.Number => field.Value.TryGetInt64(out var l) ? (object)l : field.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => field.Value.GetString(),
                    _ => null,
                };
                if (value != null) evt.TelemetryData[field.Name] = value;
            }

            // fw must be a JSON string; any other kind leaves Firmware empty.
            evt.Firmware = evt.TelemetryData.GetValueOrDefault("fw") as string ?? string.Empty;
            // The casts keep only the low bits, so vid 70000 becomes 4464 and class 300 becomes
            // 44.
            evt.VendorId = (ushort)Number(evt, "vid");
            evt.ProductId = (ushort)Number(evt, "pid");
            evt.DeviceClass = (byte)Number(evt, "class");
            evt.JobBytes = Number(evt, "job_bytes");
            evt.JobDurationSeconds = (int)Number(evt, "job_duration_s");
            return evt;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 when the field is absent or was not stored as long, so a fractional value such as
    /// 1.5 reads as 0.
    /// </summary>
    private static long Number(AirUsbEvent evt, string field) =>
        evt.TelemetryData.GetValueOrDefault(field) is long value ? value : 0;

    public void Dispose()
    {
        _cts.Cancel();
        _client?.Dispose();
    }
}
