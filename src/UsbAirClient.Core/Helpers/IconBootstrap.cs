using System;
using System.IO;

namespace UsbAirClient.Helpers;

/// <summary>
/// Creates the tray icons on first use, in per-user local app data. A file that already exists is
/// kept as it is, so changing a color here does not affect machines that already have that icon.
/// </summary>
public static class IconBootstrap
{
    public static string AssetsDir { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UsbAir", "Assets");

    static readonly (string File, (byte R, byte G, byte B) Color)[] Icons = new[]
    {
        ("tray-green.ico", ((byte)34, (byte)209, (byte)122)),
        ("tray-yellow.ico", ((byte)255, (byte)209, (byte)102)),
        ("tray-red.ico", ((byte)255, (byte)77, (byte)106))
    };

    public static void EnsureIconsExist()
    {
        Directory.CreateDirectory(AssetsDir);
        foreach (var (file, (r, g, b)) in Icons)
        {
            var path = Path.Combine(AssetsDir, file);
            // Existing files are never rewritten. A damaged or outdated icon stays until it is
            // deleted.
            if (File.Exists(path))
            {
                continue;
            }

            WriteIco(path, r, g, b);
        }
    }

    /// <summary>
    /// Writes an ICO with two entries (16x16 and 32x32). ICO = 6-byte ICONDIR header + one
    /// 16-byte ICONDIRENTRY per image, followed by the image data. Each image is a
    /// BITMAPINFOHEADER (headerSize=40) + BGRA pixel data + 1-bit AND mask.
    /// </summary>
    static void WriteIco(string path, byte r, byte g, byte b)
    {
        byte[] img16 = MakeBitmapDib(16, r, g, b);
        byte[] img32 = MakeBitmapDib(32, r, g, b);

        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);

        // ICONDIR header
        bw.Write((ushort)0);    // Reserved: must be 0
        bw.Write((ushort)1);    // Type: 1 = icon (ICO), 2 would be a cursor.
        bw.Write((ushort)2);    // Image count: 16x16 and 32x32.

        // 6 + 16 + 16 = 38. The 16x16 image starts at byte 38 and the 32x32 image starts at 38 +
        // img16.Length.
        int dataOffset = 6 + 16 + 16; // header (6) + 2 directory entries (16 bytes each)

        WriteIcoDir(bw, 16, img16.Length, dataOffset);
        // The directory entries and the image writes below must stay in the same order, or each
        // entry's offset points at the wrong image.
        WriteIcoDir(bw, 32, img32.Length, dataOffset + img16.Length);
        bw.Write(img16);
        bw.Write(img32);
    }

    static void WriteIcoDir(BinaryWriter bw, int size, int dataLen, int offset)
    {
        bw.Write((byte)(size >= 256 ? 0 : size));  // Width (0 = 256)
        bw.Write((byte)(size >= 256 ? 0 : size));  // Height (0 = 256)
        bw.Write((byte)0);   // ColorCount (0 = no palette)
        bw.Write((byte)0);   // Reserved
        bw.Write((ushort)1);            // Planes
        bw.Write((ushort)32);          // BitCount: 32-bit BGRA — the alpha channel gives soft edges.
        bw.Write(dataLen);
        bw.Write(offset);
    }

    /// <summary>
    /// Produces an ICO image blob: BITMAPINFOHEADER(40) + BGRA pixel data + 1-bit AND mask.
    /// Rows are stored bottom-up, per the ICO/DIB spec.
    ///
    /// Art: a solid colored disk with a lighter highlight and a soft anti-aliased edge,
    /// drawn from color and radius alone, with no font or asset dependency.
    /// </summary>
    static byte[] MakeBitmapDib(int size, byte r, byte g, byte b)
    {
        int imgBytes = size * size * 4;                       // BGRA pixel data, full size
        // Each mask row is 1 bit per pixel, padded to 4 bytes. For 16: (47/32)*4*16 = 64 bytes.
        // For 32: (63/32)*4*32 = 128 bytes. The 16x16 buffer is 40 + 1024 + 64 = 1128 bytes.
        int maskBytes = ((size + 31) / 32) * 4 * size;        // 1-bit AND mask, stride padded to 4 bytes
        var buf = new byte[40 + imgBytes + maskBytes];
        int pos = 0;

        // BITMAPINFOHEADER (40)
        WriteInt32(buf, ref pos, 40);           // headerSize
        WriteInt32(buf, ref pos, size);         // width
        WriteInt32(buf, ref pos, size * 2);     // height (doubled — Windows ICO convention for DIB-form entries)
        WriteInt16(buf, ref pos, 1);            // planes
        WriteInt16(buf, ref pos, 32);           // bitCnt (32-bit BGRA)
        WriteInt32(buf, ref pos, 0);            // compression (BI_RGB)
        WriteInt32(buf, ref pos, imgBytes);     // imageSize
        WriteInt32(buf, ref pos, 0);            // xPelsPerMeter
        WriteInt32(buf, ref pos, 0);            // yPelsPerMeter
        WriteInt32(buf, ref pos, 0);            // clrUsed
        WriteInt32(buf, ref pos, 0);            // clrImportant

        // Pixel data: 32bpp BGRA, stored bottom-up (row 0 = bottom).
        int cx = size / 2, cy = size / 2;
        // For 16: diskR = 8 - 2 = 6 and edgeR = 6 + 1 = 7. For 32: diskR = 16 - 4 = 12 and edgeR =
        // 12 + 3 = 15. The Math.Max(1, ...) keeps the margin and the edge band at least one pixel
        // on small sizes.
        int diskR = size / 2 - Math.Max(1, size / 8);
        int edgeR = diskR + Math.Max(1, size / 10);
        // pos advances linearly, so the order of this loop decides which row comes first after the
        // header.
        for (int y = size - 1; y >= 0; y--)
        {
            for (int x = 0; x < size; x++)
            {
                int dx = x - cx, dy = y - cy;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                byte a = 0, fr = 0, fg = 0, fb = 0;
                if (dist <= diskR)
                {
                    a = 255; fr = r; fg = g; fb = b;
                    // The highlight covers only the inner 55% of the radius, where dx > 0 and dy >
                    // 0.3*cy. For 16 that means dist < 3.3 and dy > 2.4.
                    if (dist < diskR * 0.55 && dx > 0 && dy > cy * 0.3)
                    {
                        // t is 1 at the centre and 0 at the highlight boundary. The colour moves
                        // at most 35% toward white.
                        float t = (float)(1.0 - dist / (diskR * 0.55));
                        a = 255;
                        fr = Lerp(r, 255, t * 0.35f);
                        fg = Lerp(g, 255, t * 0.35f);
                        fb = Lerp(b, 255, t * 0.35f);
                    }
                }
                else if (dist <= edgeR)
                {
                    // soft edge AA
                    float t = (float)(1.0 - ((dist - diskR) / (edgeR - diskR)));
                    // Edge alpha starts at 40 just outside the disk and falls to 0 at edgeR.
                    a = (byte)(40 * t);
                    fr = r; fg = g; fb = b;
                }

                buf[pos++] = fb;
                buf[pos++] = fg;
                buf[pos++] = fr;
                buf[pos++] = a;
            }
        }

        // AND mask: left all zero — transparency comes from the 32bpp alpha channel above.
        pos += maskBytes;

        return buf;
    }

    /// <summary>
    /// t is clamped to 0..1, so the result stays between a and b and the byte cast never wraps.
    /// </summary>
    static byte Lerp(byte a, byte b, float t) => (byte)(a + (b - a) * Math.Clamp(t, 0f, 1f));

    /// <summary>
    /// Little-endian, as the DIB header fields require.
    /// </summary>
    static void WriteInt32(byte[] buf, ref int pos, int val)
    {
        buf[pos++] = (byte)val;
        buf[pos++] = (byte)(val >> 8);
        buf[pos++] = (byte)(val >> 16);
        buf[pos++] = (byte)(val >> 24);
    }

    static void WriteInt16(byte[] buf, ref int pos, short val)
    {
        buf[pos++] = (byte)val;
        buf[pos++] = (byte)(val >> 8);
    }
}
