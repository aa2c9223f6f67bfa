/*
 * Extracts a program's first icon through the Shell, copies its colour and mask bitmaps out as
 * 32-bit top-down pixels, and encodes them as a PNG. When the colour bitmap has no alpha, the AND
 * mask supplies transparency. Blue and red are then swapped. The pixels are written as a
 * zlib-compressed IDAT between IHDR and IEND chunks, each with a CRC-32. Any failed step returns
 * null. Every icon, bitmap and device-context handle obtained is released in a finally block.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace QualeZo.Windows;

/// <summary>
/// Reads the main icon of a program file as a 32-bit PNG, for dashboard buttons that open that
/// program. The icon comes from the Shell's icon extraction; the PNG is encoded here, so no imaging
/// library is needed.
/// </summary>
internal static class ExecutableIcon
{
    /// <summary>The PNG bytes of the file's first large icon, or null when it has none (or elsewhere than on Windows).</summary>
    public static byte[]? Png(string executablePath)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(executablePath)) return null;
        var large = new nint[1];
        var small = new nint[1];
        // ExtractIconEx returns how many icons it extracted; only index 0 is requested, so zero
        // means the file has no icon or could not be read.
        if (ExtractIconEx(executablePath, 0, large, small, 1) == 0) return null;
        try
        {
            // The large icon is preferred; the small one is used only when no large one came back.
            var icon = large[0] != 0 ? large[0] : small[0];
            return icon == 0 ? null : Encode(icon);
        }
        finally
        {
            // Both handles are destroyed whichever one was encoded, since Encode only reads the
            // icon and does not take ownership of it.
            if (large[0] != 0) DestroyIcon(large[0]);
            if (small[0] != 0) DestroyIcon(small[0]);
        }
    }

    private static byte[]? Encode(nint icon)
    {
        // GetIconInfo hands back new colour and mask bitmaps that the caller must delete, which
        // the finally block below does.
        if (!GetIconInfo(icon, out var info)) return null;
        try
        {
            // A monochrome icon has no colour bitmap; it is not offered as a button picture.
            if (info.Color == 0 || GetObject(info.Color, Marshal.SizeOf<Bitmap>(), out var bitmap) == 0) return null;
            // A bitmap height can be negative for top-down rows, so its absolute value is taken.
            // The 256 limit caps the pixel buffer at 256 × 256 × 4 = 262,144 bytes.
            int width = bitmap.Width, height = Math.Abs(bitmap.Height);
            if (width is <= 0 or > 256 || height is <= 0 or > 256) return null;
            var color = Pixels(info.Color, width, height);
            if (color is null) return null;
            // Icons without an alpha channel keep their transparency in the AND mask: a black mask
            // pixel is opaque.
            if (Enumerable.Range(0, width * height).All(pixel => color[pixel * 4 + 3] == 0))
            {
                // The mask is read at the same 32-bit size, so the first byte of each pixel
                // carries its mask bit. Without a mask handle, every pixel is made opaque.
                var mask = info.Mask == 0 ? null : Pixels(info.Mask, width, height);
                for (var pixel = 0; pixel < width * height; pixel++)
                    color[pixel * 4 + 3] = mask is null || mask[pixel * 4] == 0 ? (byte)255 : (byte)0;
            }
            // Windows gives BGRA; PNG wants RGBA.
            for (var pixel = 0; pixel < width * height; pixel++)
                (color[pixel * 4], color[pixel * 4 + 2]) = (color[pixel * 4 + 2], color[pixel * 4]);
            return EncodePng(width, height, color);
        }
        finally
        {
            if (info.Color != 0) DeleteObject(info.Color);
            if (info.Mask != 0) DeleteObject(info.Mask);
        }
    }

    private static byte[]? Pixels(nint bitmap, int width, int height)
    {
        // Compression is left at zero, which asks for uncompressed RGB rows.
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            // A negative height asks for top-down rows.
            Height = -height,
            Planes = 1,
            BitCount = 32
        };
        // Four bytes per pixel, in BGRA order; a 32 × 32 icon needs 4,096 bytes.
        var pixels = new byte[width * height * 4];
        var screen = GetDC(0);
        try
        {
            // GetDIBits returns the number of rows it copied. Anything short of the full height
            // gives null, not a partly filled picture.
            return GetDIBits(screen, bitmap, 0, (uint)height, pixels, ref header, 0) == height ? pixels : null;
        }
        finally
        {
            ReleaseDC(0, screen);
        }
    }

    /// <summary>An 8-bit RGBA PNG with unfiltered rows: signature, IHDR, one IDAT and IEND.</summary>
    internal static byte[] EncodePng(int width, int height, byte[] rgba)
    {
        // Each row gets one leading filter byte, left at zero (no filter). A 2 × 1 image therefore
        // needs 1 × (2 × 4 + 1) = 9 raw bytes.
        var raw = new byte[height * (width * 4 + 1)];
        for (var row = 0; row < height; row++)
            Buffer.BlockCopy(rgba, row * width * 4, raw, row * (width * 4 + 1) + 1, width * 4);
        using var compressed = new MemoryStream();
        // The zlib stream is disposed before the compressed bytes are read, so its final block is
        // flushed; leaveOpen keeps the memory stream usable afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
        var headerData = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(headerData, width);
        BinaryPrimitives.WriteInt32BigEndian(headerData.AsSpan(4), height);
        // Bit depth 8 and colour type 6 (RGBA). The last three IHDR bytes stay zero: deflate
        // compression, filter method 0 and no interlacing.
        headerData[8] = 8;
        headerData[9] = 6;
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", headerData);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// The length field counts only the data, while the CRC covers type and data together, which is
    /// why both are built in one buffer.
    /// </summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        var typeAndData = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, typeAndData);
        data.CopyTo(typeAndData, 4);
        png.Write(typeAndData);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typeAndData));
        png.Write(crc);
    }

    /// <summary>
    /// One entry per possible byte value, built once, lets the CRC below advance a whole byte per
    /// lookup.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(value =>
    {
        var crc = (uint)value;
        for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        return crc;
    }).ToArray();

    private static uint Crc32(byte[] bytes)
    {
        // The register starts at all ones and is inverted at the end, as the PNG chunk CRC
        // requires.
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Field order and sizes must match the native icon-info structure, because GetIconInfo fills
    /// this struct directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    /// <summary>
    /// Bits is pointer-sized, so the struct size differs between 32-bit and 64-bit processes;
    /// Marshal.SizeOf passes the size that applies.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Bitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractIconExW")]
    private static extern uint ExtractIconEx(string file, int index, nint[] large, nint[] small, uint icons);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] private static extern int GetObject(nint handle, int size, out Bitmap bitmap);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint context);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint context, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
}
