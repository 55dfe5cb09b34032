/*
 * Tests the USB/IP device-list client against FakeUsbIpServer and the attach service against the
 * usbip stub. The device list is parsed from the binary reply and named through the shared
 * UsbIdDatabase; an error status or a short reply makes it throw. Attach, list and detach run
 * through the stub, whose state file holds one line per attached port.
 */
using UsbAirClient.Services;
using Xunit;

namespace UsbAirClient.Tests;

[Collection("usbip.exe")]
public class UsbIpTests
{
    /// <summary>
    /// One database shared by all tests here, loaded once.
    /// </summary>
    static readonly UsbIdDatabase Ids = new();

    [Fact]
    public async Task DeviceListReadsDescriptorsInterfacesAndNames()
    {
        // The first device has class 0 and four interfaces; the second has class 0xFF and one
        // interface of 0xFF.
        using var hub = new FakeUsbIpServer([
            new("1-1", 0x04f9, 0x0027, 0x00, 0x00, 0xFF, 0x07, 0x03),
            new("1-2", 0x043d, 0x1234, 0xFF, 0xFF)]);

        var devices = await new UsbIpProtocolService(Ids).GetDeviceListAsync("127.0.0.1", hub.Port);

        Assert.Equal(2, devices.Count);
        var (a, b) = (devices[0], devices[1]);
        // Path comes from the 256-byte field. InterfaceClass is 0x07, although that is neither the
        // first nor the last of the interface classes 00, FF, 07, 03.
        Assert.Equal(("1-1", "/sys/devices/platform/usb/1-1", 0x04f9, 0x0027, 0x00, 0x07),
            (a.BusId, a.Path, (int)a.VendorId, (int)a.ProductId, (int)a.DeviceClass, (int)a.InterfaceClass));
        Assert.Equal(("Brother Industries, Ltd", "HL-2030 Laser Printer", "Brother Industries, Ltd HL-2030 Laser Printer"),
            (a.VendorName, a.ProductName, a.Name));
        // A known vendor with an unknown product gives an empty ProductName.
        Assert.Equal(("1-2", 0x043d, 0x1234, 0xFF, 0xFF, "Lexmark International, Inc.", ""),
            (b.BusId, (int)b.VendorId, (int)b.ProductId, (int)b.DeviceClass, (int)b.InterfaceClass, b.VendorName, b.ProductName));
    }

    [Fact]
    public async Task DeviceListRejectsErrorStatusAndTruncatedReply()
    {
        FakeDevice[] devices = [new("1-1", 0x046d, 0xc077, 0, 3)];
        // Status 1 instead of 0 makes the client throw its protocol exception.
        using (var failing = new FakeUsbIpServer(devices, status: 1))
            await Assert.ThrowsAsync<UsbIpProtocolException>(() =>
                new UsbIpProtocolService(Ids).GetDeviceListAsync("127.0.0.1", failing.Port));
        // The header promises one device, but the stream ends 100 bytes into its path, so the read
        // fails with EndOfStreamException rather than a protocol error.
        using var cut = new FakeUsbIpServer(devices, cut: 12 + 100);
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            new UsbIpProtocolService(Ids).GetDeviceListAsync("127.0.0.1", cut.Port));
    }

    [Fact]
    public async Task AttachListsPortsRefusesBusyAndDetaches()
    {
        using var env = new StubEnv();
        var attach = new UsbIpAttachService(new RegistryService());

        // With an empty state file, the stub hands out ports 1 and 2 in order.
        var first = await attach.AttachAsync("127.0.0.1", "1-1");
        var second = await attach.AttachAsync("127.0.0.1", "1-2");
        Assert.Equal<(bool, int?, bool, int?)>((true, 1, true, 2), (first.Success, first.Port, second.Success, second.Port));
        var both = new Dictionary<int, string> { [1] = "1-1", [2] = "1-2" };
        Assert.Equal(both, await attach.GetAttachedPortsAsync());
        Assert.Equal(both, await attach.GetAttachedPortsForServerAsync("127.0.0.1"));
        Assert.Empty(await attach.GetAttachedPortsForServerAsync("192.0.2.1"));

        var again = await attach.AttachAsync("127.0.0.1", "1-1");
        // A bus id that is already attached is reported as busy and not as a success.
        Assert.True(again.IsBusy && !again.Success);

        Assert.True(await attach.DetachAsync(1));
        // Detaching a port that is no longer attached returns false.
        Assert.False(await attach.DetachAsync(1));
        Assert.Equal(new Dictionary<int, string> { [2] = "1-2" }, await attach.GetAttachedPortsAsync());

        // A build that lists ports only as "<Device in Use>", one of them attached by another tool
        File.AppendAllText(Environment.GetEnvironmentVariable("USBIP_STUB_STATE")!, "3 192.0.2.1 2-1\n");
        var usbipExe = Path.Combine(env.Dir, "usbip.exe");
        // This script in Dir shadows the stub and prints only a port number for each state line,
        // with no host or bus id.
        File.WriteAllText(usbipExe, "#!/bin/sh\nawk '{printf \"Port %02d: <Device in Use>\\n\", $1}' \"$USBIP_STUB_STATE\"\n");
        File.SetUnixFileMode(usbipExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Port 2 still maps to 1-2 and port 3 is left out, even though the listing itself names
        // neither host nor bus id.
        Assert.Equal(new Dictionary<int, string> { [2] = "1-2" }, await attach.GetAttachedPortsForServerAsync("127.0.0.1"));
    }

    [Fact]
    public void ClassifyErrorSortsReasons()
    {
        // A missing driver is fatal, a cancel is the user's, a busy device is expected, a timeout
        // is transient, and an unrecognised error such as an invalid bus id is unknown.
        Assert.Equal(AttachErrorClass.Fatal, AttachResult.ClassifyError("usbip: error: vhci driver is not loaded"));
        Assert.Equal(AttachErrorClass.User, AttachResult.ClassifyError("Cancelled"));
        Assert.Equal(AttachErrorClass.Expected, AttachResult.ClassifyError("usbip: error: device busy"));
        Assert.Equal(AttachErrorClass.Transient, AttachResult.ClassifyError("Timed out after 20s"));
        Assert.Equal(AttachErrorClass.Unknown, AttachResult.ClassifyError("usbip: error: invalid bus id"));
    }
}
