using System.Buffers.Binary;
using System.IO.Compression;

namespace BellaLor.Parser;

/// <summary>
/// Reads the COFF machine field (0x14C x86, 0x8664 x64, 0xAA64 ARM64, ...) of a PE file
/// stored in a ZIP, from its headers alone.
/// </summary>
public static class PeMachine
{
    /// <summary>
    /// The machine type of the entry, or null when it is not a PE image or its PE header lies
    /// beyond <paramref name="maxBytes"/>.
    /// </summary>
    public static ushort? ReadFromEntry(ZipArchiveEntry entry, long maxBytes)
    {
        // The DOS header is 64 bytes; e_lfanew, at offset 60, points at "PE\0\0".
        if (entry.Length < 64)
            return null;

        using var stream = entry.Open();
        var dos = new byte[64];
        if (stream.ReadAtLeast(dos, dos.Length, throwOnEndOfStream: false) < dos.Length || dos[0] != 'M' || dos[1] != 'Z')
            return null;

        // The signature and the machine field after it are 6 bytes.
        long peOffset = BinaryPrimitives.ReadInt32LittleEndian(dos.AsSpan(60));
        if (peOffset < 0 || peOffset + 6 > Math.Min(entry.Length, maxBytes))
            return null;

        // A header that overlaps the DOS header (tiny images do this) is read from what is in hand.
        var header = new byte[Math.Max(dos.Length, peOffset + 6)];
        dos.CopyTo(header, 0);
        int rest = header.Length - dos.Length;
        if (stream.ReadAtLeast(header.AsSpan(dos.Length), rest, throwOnEndOfStream: false) < rest)
            return null;

        var pe = header.AsSpan((int)peOffset);
        if (pe[0] != 'P' || pe[1] != 'E' || pe[2] != 0 || pe[3] != 0)
            return null;

        return BinaryPrimitives.ReadUInt16LittleEndian(pe[4..]);
    }
}
