/*
 * Provides two fixtures. FakeUsbIpServer listens on a free loopback port. For each connection it
 * reads one 8-byte request and, only if it matches DevlistRequest, writes a prebuilt device-list
 * reply, which can be cut short to test truncation. StubEnv finds the project root and puts a
 * fresh temporary folder and the stubs folder at the front of PATH. It also points
 * USBIP_STUB_STATE at a state file in that folder, and restores PATH and deletes the folder on
 * dispose.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UsbAirClient.Tests;

/// <summary>
/// Each Interfaces byte becomes one 4-byte interface record starting with that value; the tests
/// treat these as interface classes.
/// </summary>
public sealed record FakeDevice(string BusId, ushort Vid, ushort Pid, byte DeviceClass, params byte[] Interfaces);

/// <summary>A USB/IP server on 127.0.0.1 that answers OP_REQ_DEVLIST with the given devices.</summary>
public sealed class FakeUsbIpServer : IDisposable
{
    static readonly byte[] DevlistRequest = [0x01, 0x11, 0x80, 0x05, 0, 0, 0, 0];
    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back into Port after Start.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly byte[] _reply;

    public int Port { get; }

    /// <param name="status">status word of the reply</param>
    /// <param name="cut">if set, close the connection after this many reply bytes</param>
    public FakeUsbIpServer(FakeDevice[] devices, uint status = 0, int? cut = null)
    {
        _reply = BuildReply(devices, status);
        // For example, cut 112 keeps the 12-byte header and the first 100 bytes of the first
        // device's 256-byte path, so a reader hits end of stream mid-record.
        if (cut is int n) _reply = _reply[..n];
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Serving runs in the background; the constructor returns once the listener is accepting.
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener in Dispose makes the pending accept throw, which ends the
            // loop.
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            using (client)
            try
            {
                // Connections are served one at a time, so this five-second limit bounds how long
                // a client that never sends eight bytes can hold up the next one.
                using var cts = new CancellationTokenSource(5000);
                var stream = client.GetStream();
                var request = new byte[8];
                await stream.ReadExactlyAsync(request, cts.Token);
                // Any other request gets no reply, and the connection closes when the using block
                // ends. Errors are swallowed, so a bad client leaves the loop serving the next.
                if (request.SequenceEqual(DevlistRequest))
                    await stream.WriteAsync(_reply, cts.Token);
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a 12-byte header: two 16-bit words, the status and the device count. Each device then
    /// takes a 256-byte zero-padded path, a 32-byte bus id, three 32-bit words, vid, pid, another
    /// 16-bit word and six single bytes ending in the interface count, followed by four bytes per
    /// interface. All multi-byte values are big-endian. A device with three interfaces takes
    /// 256+32+12+6+6+12 = 324 bytes.
    /// </summary>
    static byte[] BuildReply(FakeDevice[] devices, uint status)
    {
        var ms = new MemoryStream();
        void U16(ushort v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); ms.Write(b); }
        void U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); ms.Write(b); }
        // Writes ASCII into a zeroed buffer of fixed length; a string longer than len throws.
        void Str(string s, int len) { var b = new byte[len]; Encoding.ASCII.GetBytes(s).CopyTo(b, 0); ms.Write(b); }
        U16(0x0111); U16(0x0005); U32(status); U32((uint)devices.Length);
        foreach (var d in devices)
        {
            Str("/sys/devices/platform/usb/" + d.BusId, 256);
            Str(d.BusId, 32);
            U32(1); U32(2); U32(3);
            U16(d.Vid); U16(d.Pid); U16(0x0100);
            ms.Write([d.DeviceClass, 0, 0, 1, 1, (byte)d.Interfaces.Length]);
            foreach (var c in d.Interfaces) ms.Write([c, 0, 0, 0]);
        }
        return ms.ToArray();
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Puts stubs/usbip.exe (and optionally another folder) first on PATH with a fresh USBIP_STUB_STATE.</summary>
public sealed class StubEnv : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor changes PATH, so this keeps the old value
    /// for Dispose.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    public string Dir { get; } = Directory.CreateTempSubdirectory("usbip-test").FullName;

    public StubEnv()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder to the first folder holding the solution file or
        // a .git entry. Reaching the filesystem root throws.
        while (!File.Exists(Path.Combine(root.FullName, "UsbAirClient.sln")) && !Path.Exists(Path.Combine(root.FullName, ".git")))
            root = root.Parent ?? throw new DirectoryNotFoundException("project root not found");
        var stubs = Path.Combine(root.FullName, "stubs");
        // Joined with ':', the Unix separator. Dir comes first, so scripts a test writes there
        // take precedence over the shared stubs, which take precedence over the original PATH.
        Environment.SetEnvironmentVariable("PATH", $"{Dir}:{stubs}:{_path}");
        Environment.SetEnvironmentVariable("USBIP_STUB_STATE", Path.Combine(Dir, "state"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        // Cleared, not restored to any earlier value.
        Environment.SetEnvironmentVariable("USBIP_STUB_STATE", null);
        // The recursive delete also removes the state file and any scripts the test wrote.
        Directory.Delete(Dir, true);
    }
}
