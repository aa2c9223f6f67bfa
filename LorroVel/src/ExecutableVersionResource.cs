/*
 * Extracts version strings from a Windows PE file by parsing its resource section straight from
 * disk. Read maps the resource directory's RVA to a file offset and walks only the version-type
 * subtree (type ID 16) through its nested levels. It hands each raw version blob to Strings, which
 * parses the nested length-prefixed blocks and keeps four text fields. Offsets, counts, sizes and
 * nesting depth are all bounded. Malformed structures, and differing ProductVersion or FileVersion
 * values across blobs, throw InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Text;

namespace LorroVel;

/// Læser versionsfelter fra den indlejrede Win32-ressource uden at eksekvere hosterens kode.
internal static class ExecutableVersionResource
{
    /// <summary>
    /// Keys compare case-insensitively, and a field keeps the first value seen for it.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Read(string path)
    {
        using var stream = File.OpenRead(path); using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
        var directory = pe.PEHeaders.PEHeader?.ResourceTableDirectory;
        // A missing resource table, or one over 16 MiB, yields an empty result instead of an
        // error.
        if (directory is not { RelativeVirtualAddress: > 0, Size: > 0 and <= 16 * 1024 * 1024 }) return new Dictionary<string, string>();
        // root is the file offset of the resource directory, and all tree offsets below are
        // relative to it.
        var root = Offset(directory.Value.RelativeVirtualAddress, directory.Value.Size);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // leaves counts every Walk call, directories included, so the tree is capped at 64 visited
        // nodes.
        var leaves = 0;
        // Only root entries with ID 16, the Win32 version resource type, are followed.
        foreach (var type in Entries(0).Where(e => e.Name == 16)) Walk(type.Child, 0);
        return values;
        // Maps an RVA range to a file offset through the section that fully contains it. When no
        // section matches, FirstOrDefault yields a default header whose SizeOfRawData is 0, so the
        // range is rejected. Example: RVA 0x5010 in a section at VirtualAddress 0x5000 with
        // PointerToRawData 0x3000 maps to 0x3010.
        long Offset(int rva, int size) => System.Linq.ImmutableArrayExtensions.FirstOrDefault(pe.PEHeaders.SectionHeaders, s => rva >= s.VirtualAddress && (long)rva + size <= (long)s.VirtualAddress + s.SizeOfRawData) is { SizeOfRawData: not 0 } s && (long)s.PointerToRawData + rva - s.VirtualAddress is var o && o >= 0 && o + size <= stream.Length ? o : throw new InvalidDataException("Ugyldig versionsressource.");
        byte[] Read(int relative, int size)
        {
            // Reads are confined to the resource directory's declared size, measured from root.
            if (relative < 0 || size < 0 || (long)relative + size > directory.Value.Size) throw new InvalidDataException("Ugyldig ressourcetræ.");
            var buffer = new byte[size]; stream.Position = root + relative; stream.ReadExactly(buffer); return buffer;
        }
        // As an iterator, this reads the header only when enumeration starts.
        IEnumerable<(uint Name, uint Child)> Entries(int relative)
        {
            // The directory header is 16 bytes. The named-entry and ID-entry counts at offsets 12
            // and 14 are summed, and 8-byte entries follow the header.
            var header = Read(relative, 16); var count = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12)) + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14));
            if (count > 256) throw new InvalidDataException("Ressourcetræet er for stort.");
            var entries = Read(relative + 16, count * 8);
            for (var i = 0; i < count; i++) yield return (BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(i * 8)), BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(i * 8 + 4)));
        }
        void Walk(uint target, int depth)
        {
            if (depth > 3 || ++leaves > 64) throw new InvalidDataException("For mange versionsressourcer.");
            // A set high bit marks a subdirectory whose offset is the low 31 bits; otherwise
            // target points at a data entry.
            if ((target & 0x80000000u) != 0) { foreach (var child in Entries((int)(target & 0x7fffffff))) Walk(child.Child, depth + 1); return; }
            // A data entry holds the blob's RVA at offset 0 and its size at offset 4. Unlike tree
            // offsets, that RVA is resolved through Offset, and blobs outside 6 to 65536 bytes are
            // rejected.
            var data = Read((int)target, 16); var size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)); if (size is < 6 or > 65536) throw new InvalidDataException("Versionsressourcen er for stor."); var buffer = new byte[size]; stream.Position = Offset(BinaryPrimitives.ReadInt32LittleEndian(data), size); stream.ReadExactly(buffer);
            // Across language variants, fields other than the two version fields simply keep their
            // first value.
            foreach (var (name, value) in Strings(buffer)) if (values.TryGetValue(name, out var old) && old != value && name is "ProductVersion" or "FileVersion") throw new InvalidDataException("Modstridende versionsressourcer."); else values.TryAdd(name, value);
        }
    }

    private static Dictionary<string, string> Strings(byte[] data)
    {
        // Rounds up to a multiple of 4 (13 becomes 16), matching the 32-bit alignment between
        // block parts.
        static int Align(int n) => (n + 3) & ~3;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each block starts with three 16-bit fields (total length, value length and type),
        // followed by a zero-terminated UTF-16 key, the value and any child blocks.
        void Block(int start, int limit, int depth)
        {
            if (depth > 4 || start + 6 > limit) throw new InvalidDataException("Ugyldig versionsblok.");
            // length becomes an absolute end offset so that children can be checked against it.
            var length = start + BitConverter.ToUInt16(data, start); var valueLen = BitConverter.ToUInt16(data, start + 2); var type = BitConverter.ToUInt16(data, start + 4);
            if (length <= start + 6 || length > limit) throw new InvalidDataException("Ugyldig versionsblok.");
            // The key scan stops at a zero character, at the block end or after 256 bytes.
            var p = start + 6; var keyStart = p; while (p + 2 <= length && BitConverter.ToUInt16(data, p) != 0 && p - keyStart <= 256) p += 2;
            if (p + 2 > length || p - keyStart > 256) throw new InvalidDataException("Ugyldig versionsnøgle.");
            // Example: for a block at 0 with key FileVersion, the characters span 6 to 27 and the
            // terminator sits at 28, so the value starts at Align(30) = 32.
            var key = Encoding.Unicode.GetString(data, keyStart, p - keyStart); p = Align(p + 2);
            // Type 1 marks text, whose value length counts UTF-16 characters and is therefore
            // doubled; other value lengths count bytes.
            var size = (int)(type == 1 ? valueLen * 2u : valueLen);
            if (p + size > length) throw new InvalidDataException("Ugyldig versionsværdi.");
            // Only these four text fields are kept, with trailing NULs and surrounding whitespace
            // stripped.
            if (type == 1 && size > 0 && key is "ProductVersion" or "FileVersion" or "ProductName" or "FileDescription") { var value = Encoding.Unicode.GetString(data, p, size).TrimEnd('\0').Trim(); if (values.TryGetValue(key, out var old) && old != value && key is "ProductVersion" or "FileVersion") throw new InvalidDataException("Modstridende versionsfelter."); values.TryAdd(key, value); }
            p = Align(p + size);
            // Children are parsed until a zero length is found or fewer than 6 bytes remain, and
            // each child is padded to 4 bytes before the next one.
            while (p + 6 <= length) { var childLength = BitConverter.ToUInt16(data, p); if (childLength == 0) break; Block(p, length, depth + 1); p = Align(p + childLength); }
        }
        Block(0, data.Length, 0);
        return values;
    }
}
