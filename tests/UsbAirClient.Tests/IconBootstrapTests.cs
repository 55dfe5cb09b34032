/*
 * Deletes the three tray icons, regenerates them with IconBootstrap.EnsureIconsExist, and checks
 * each file's ICO header. Each must hold two images, 16×16 then 32×32, with the second image
 * ending exactly at the end of the file.
 */
using UsbAirClient.Helpers;
using Xunit;

namespace UsbAirClient.Tests;

public class IconBootstrapTests
{
    [Fact]
    public void EnsureIconsExistWritesThreeTwoSizeIcons()
    {
        string[] files = ["tray-green.ico", "tray-yellow.ico", "tray-red.ico"];
        // Deleting first forces the icons to be written rather than found.
        foreach (var p in files.Select(f => Path.Combine(IconBootstrap.AssetsDir, f)).Where(File.Exists)) File.Delete(p);

        IconBootstrap.EnsureIconsExist();

        foreach (var f in files)
        {
            var ico = File.ReadAllBytes(Path.Combine(IconBootstrap.AssetsDir, f));
            Assert.Equal((0, 1, 2), (BitConverter.ToUInt16(ico, 0), BitConverter.ToUInt16(ico, 2), BitConverter.ToUInt16(ico, 4)));
            // Directory entries are 16 bytes and start at offset 6, so the widths and heights sit
            // at 6, 7 and 22, 23.
            Assert.Equal((16, 16, 32, 32), (ico[6], ico[7], ico[22], ico[23]));
            // In the second entry, offset 8 holds the image size and offset 12 its start. Their
            // sum equals the file length only if nothing follows the last image.
            Assert.Equal(ico.Length, BitConverter.ToInt32(ico, 22 + 8) + BitConverter.ToInt32(ico, 22 + 12));
        }
    }
}
