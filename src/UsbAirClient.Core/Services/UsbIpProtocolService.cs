/*
 * Implements the client side of the USB/IP device-list exchange over TCP. GetDeviceListAsync
 * connects under nested timeouts, sends the fixed 8-byte request, then reads the reply header, the
 * device count, and for each device a 312-byte descriptor followed by its interface records. Each
 * descriptor becomes a UsbDevice whose names are looked up in the USB id database.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using UsbAirClient.Helpers;
using UsbAirClient.Models;

namespace UsbAirClient.Services;

public class UsbIpProtocolService
{
    /// <summary>
    /// Used only to turn VID/PID pairs into display and vendor/product names.
    /// </summary>
    private readonly UsbIdDatabase _usbIds;

    // Protocol constants (per spec)
    private const ushort ProtocolVersion = 0x0111;   // "1.1"
    /// <summary>
    /// Request and reply opcodes for the device list; the reply code must match exactly or parsing
    /// stops.
    /// </summary>
    private const ushort OpReqDevlist = 0x8005;
    private const ushort OpRepDevlist = 0x0005;

    // Connect timeout, per-read/write timeout, and an overall cap on the whole request.
    private const int ConnectTimeoutMs = 3_000;
    private const int ReadTimeoutMs = 2_500;
    /// <summary>
    /// Caps the whole exchange, including the connect, the send and every read.
    /// </summary>
    private const int OverallTimeoutMs = 6_000;

    // Descriptor layout within OP_REP_DEVLIST payload:
    // path[256] + busid[32] + busnum(4)+devnum(4)+speed(4)+vid(2)+pid(2)+bcd(2)
    // + devclass(1)+subclass(1)+protocol(1)+conf_val(1)+num_conf(1)+num_iface(1)
    private const int DevPathLen = 256;
    private const int BusIdLen = 32;

    public UsbIpProtocolService(UsbIdDatabase usbIds)
    {
        _usbIds = usbIds;
    }

    /// <summary>
    /// Connects to a USB/IP server and retrieves the list of exported devices.
    /// </summary>
    public async Task<List<UsbDevice>> GetDeviceListAsync(
        string host,
        int port = 3240,
        CancellationToken ct = default)
    {
        // Linked to the caller's token, so either the caller or the 6 s cap ends the request.
        using var overallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        overallCts.CancelAfter(OverallTimeoutMs);
        var token = overallCts.Token;

        using var client = new TcpClient();
        // Socket send and receive timeouts are set alongside the token-based limits.
        client.ReceiveTimeout = ReadTimeoutMs;
        client.SendTimeout = ReadTimeoutMs;

        // The connect gets 3 s within the 6 s overall budget, and the overall token also cancels
        // it.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        connectCts.CancelAfter(ConnectTimeoutMs);
        await client.ConnectAsync(host, port, connectCts.Token);
        await using var stream = client.GetStream();
        // The request and the reply use the same stream under the overall token.
        await SendDevlistRequestAsync(stream, token);
        return await ReadDevlistResponseAsync(stream, token);
    }

    private static async Task SendDevlistRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        // Request: [0x0111][0x8005][0x00000000]  — 8 bytes
        var buf = new byte[8];
        // Big-endian on the wire, so the request bytes are 01 11 80 05 00 00 00 00.
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(0), ProtocolVersion);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(2), OpReqDevlist);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(4), 0x00000000);
        await stream.WriteAsync(buf, ct);
    }

    private async Task<List<UsbDevice>> ReadDevlistResponseAsync(
        NetworkStream stream,
        CancellationToken ct)
    {
        // Response header: [version(2)][code(2)][status(4)] = 8 bytes
        var header = await ReadExactAsync(stream, 8, ct);
        // The version bytes 0–1 are read but not checked; only the code and the status are
        // validated.
        var code = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
        var status = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));

        // Any non-zero status or wrong code is reported in hex, for example "code=0x0005
        // status=0x00000001".
        if (code != OpRepDevlist || status != 0)
            throw new UsbIpProtocolException($"Unexpected response: code=0x{code:X4} status=0x{status:X8}");

        // Number of exported devices (4 bytes)
        var countBuf = await ReadExactAsync(stream, 4, ct);
        var numDevices = BinaryPrimitives.ReadUInt32BigEndian(countBuf);

        // The list grows as descriptors actually arrive rather than being sized from the reported count.
        var devices = new List<UsbDevice>();
        for (uint i = 0; i < numDevices; i++)
        {
            var dev = await ReadDeviceDescriptorAsync(stream, ct);
            // A descriptor with a blank bus id is dropped, but its bytes, including its interface
            // records, have already been consumed, so the stream stays aligned.
            if (!string.IsNullOrWhiteSpace(dev.BusId))
                devices.Add(dev);
        }
        return devices;
    }

    private async Task<UsbDevice> ReadDeviceDescriptorAsync(NetworkStream stream, CancellationToken ct)
    {
        // path[256] + busid[32] + busnum(4)+devnum(4)+speed(4)+vid(2)+pid(2)+bcd(2)+class(1)+subclass(1)+proto(1)+confval(1)+numcfg(1)+numif(1) = 312 bytes
        const int descSize = DevPathLen + BusIdLen + 4 + 4 + 4 + 2 + 2 + 2 + 1 + 1 + 1 + 1 + 1 + 1;
        // Each descriptor is 312 bytes: 256 + 32 + 12 + 6 + 6.
        var buf = await ReadExactAsync(stream, descSize, ct);

        var path = ReadNullTermString(buf, 0, DevPathLen);
        var busId = ReadNullTermString(buf, DevPathLen, BusIdLen);

        // The value is 288, so VID is at 300, PID at 302, bDeviceClass at 306 and bNumInterfaces
        // at 311.
        const int afterBusId = DevPathLen + BusIdLen;
        // offsets: skip busnum(4)+devnum(4)+speed(4) = 12 from busId end
        var vid = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(afterBusId + 4 + 4 + 4));
        var pid = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(afterBusId + 4 + 4 + 4 + 2));
        //  skip bcd(2)
        //  bDeviceClass is at afterBusId + 4+4+4+2+2+2 = +18
        var deviceClass = buf[afterBusId + 4 + 4 + 4 + 2 + 2 + 2];
        // skip subclass(1), protocol(1), confval(1), numcfg(1)
        var numInterfaces = buf[afterBusId + 4 + 4 + 4 + 2 + 2 + 2 + 1 + 1 + 1 + 1 + 1];

        // Interface descriptors: each is 4 bytes
        var interfaceClasses = new List<byte>();
        // Every interface record has to be read even though only its first byte is used; otherwise
        // the next device's descriptor would start at the wrong offset.
        for (var i = 0; i < numInterfaces; i++)
        {
            var ifDesc = await ReadExactAsync(stream, 4, ct); // ifClass(1)+ifSub(1)+ifProto(1)+align(1)
            interfaceClasses.Add(ifDesc[0]);
        }

        // Starts from the first class, or 0 if there are none, then takes the first class other
        // than 0x00 and 0xFF. For example, [0xFF, 0x03] gives 0x03 and [0xFF] stays 0xFF.
        var interfaceClass = interfaceClasses.FirstOrDefault();
        // Prefer the first interface class that is neither 0x00 nor vendor-specific (0xFF)
        foreach (var c in interfaceClasses)
            if (c != 0xFF && c != 0x00) { interfaceClass = c; break; }

        AppLog.Info($"[Proto] Device {vid:X4}:{pid:X4} busid={busId.Trim()} " +
                    $"bDeviceClass=0x{deviceClass:X2} numInterfaces={numInterfaces} " +
                    $"interfaceClasses=[{string.Join(",", interfaceClasses.Select(c => $"0x{c:X2}"))}]");

        var (vendorName, productName) = _usbIds.ResolveDetailed(vid, pid);

        return new UsbDevice
        {
            BusId        = busId.Trim(),
            Path         = path.Trim(),
            VendorId     = vid,
            ProductId    = pid,
            DeviceClass  = deviceClass,
            InterfaceClass = interfaceClass,
            Name         = _usbIds.Resolve(vid, pid),
            VendorName   = vendorName,
            ProductName  = productName,
            Status       = DeviceStatus.Available
        };
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than requested. A zero-length read
    /// means the peer closed the connection, reported as, for example, "Connection closed after
    /// 100/312 bytes".
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        var totalRead = 0;
        while (totalRead < count)
        {
            var read = await stream.ReadAsync(buf.AsMemory(totalRead, count - totalRead), ct);
            if (read == 0)
                throw new EndOfStreamException($"Connection closed after {totalRead}/{count} bytes");
            totalRead += read;
        }
        return buf;
    }

    /// <summary>
    /// Decodes as ASCII up to the first zero byte or maxLen bytes, whichever comes first, so a
    /// field with no terminator uses its full width.
    /// </summary>
    private static string ReadNullTermString(byte[] buf, int offset, int maxLen)
    {
        var end = offset;
        while (end < offset + maxLen && buf[end] != 0) end++;
        return System.Text.Encoding.ASCII.GetString(buf, offset, end - offset);
    }
}

/// <summary>
/// Raised when the server's reply header is not a successful device-list reply.
/// </summary>
public class UsbIpProtocolException : Exception
{
    public UsbIpProtocolException(string message) : base(message) { }
}
