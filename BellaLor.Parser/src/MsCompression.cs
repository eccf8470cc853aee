using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BellaLor.Parser;

/// <summary>
/// Decodes Microsoft's `SZDD` container (the format of `EXPAND.exe`) through `lz32.dll`.
///
/// Windows-only: a host that cannot decode gets a null back and the caller keeps the
/// compressed content.
/// </summary>
public static class MsCompression
{
    /// <summary>
    /// Eight-byte signatures compared against the start of the content.
    /// </summary>
    static readonly byte[] Szdd = [0x53, 0x5A, 0x44, 0x44, 0x88, 0xF0, 0x27, 0x33];
    static readonly byte[] Kwaj = [0x4B, 0x57, 0x41, 0x4A, 0x88, 0xF0, 0x27, 0xD1];
    /// <summary>
    /// Signature plus header fields up to and including the size at offset 10. Requiring this
    /// length keeps the size read in range.
    /// </summary>
    const int HeaderLength = 14;

    // lz32.dll's input is a file, not a stream.
    const ushort OF_READ = 0, OF_WRITE = 1, OF_CREATE = 0x1000;

    [DllImport("lz32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int LZOpenFileW(string fileName, ref OFSTRUCT reopenBuffer, ushort style);

    [DllImport("lz32.dll")]
    static extern int LZCopy(int source, int destination);

    [DllImport("lz32.dll")]
    static extern void LZClose(int file);

    // Layout and names mirror WINAPI `OFSTRUCT`.
#pragma warning disable CA1051, IDE1006
    struct OFSTRUCT
    {
        public byte cBytes;
        public byte fFixedDisk;
        public ushort nErrCode;
        public ushort Reserved1;
        public ushort Reserved2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] szPathName;
    }
#pragma warning restore CA1051, IDE1006

    public static bool IsExpandable(ReadOnlySpan<byte> content)
        => content.Length >= HeaderLength && content[..8].SequenceEqual(Szdd);

    /// <summary>`KWAJ` containers are recognized but not expanded.</summary>
    public static bool IsUnsupportedContainer(ReadOnlySpan<byte> content)
        => content.Length >= 8 && content[..8].SequenceEqual(Kwaj);

    /// <summary>null when unsupported here or when the codec rejects the data.</summary>
    public static byte[]? TryExpand(byte[] content)
    {
        // The platform check must precede Expand, which is marked Windows-only.
        if (!IsExpandable(content) || !OperatingSystem.IsWindows()) return null;
        return Expand(content);
    }

    [SupportedOSPlatform("windows")]
    static byte[]? Expand(byte[] content)
    {
        // Header bytes 10..13 hold the expanded size.
        var declared = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(content.AsSpan(10, 4));

        var temp = Path.GetTempPath();
        // Fresh names per call, so concurrent expansions never share a temp file.
        var sourcePath = Path.Combine(temp, $"dz{Guid.NewGuid():N}.s");
        var destPath = Path.Combine(temp, $"dz{Guid.NewGuid():N}.d");
        // -1 marks a handle not opened, so finally closes only what was opened.
        int src = -1, dst = -1;

        try
        {
            File.WriteAllBytes(sourcePath, content);

            // cBytes must hold the structure size. The buffer is rebuilt before the second open
            // because the first call fills it.
            var buffer = new OFSTRUCT { cBytes = (byte)Marshal.SizeOf<OFSTRUCT>() };
            src = LZOpenFileW(sourcePath, ref buffer, OF_READ);
            // LZOpenFileW returns a negative value on failure.
            if (src < 0) return null;

            buffer = new OFSTRUCT { cBytes = (byte)Marshal.SizeOf<OFSTRUCT>() };
            dst = LZOpenFileW(destPath, ref buffer, OF_CREATE | OF_WRITE);
            if (dst < 0) return null;

            var written = LZCopy(src, dst);
            if (written < 0) return null; // corrupt data reports here, not as an empty file
            // The destination is closed before reading so its content is complete. Clearing dst
            // keeps finally from closing it again.
            LZClose(dst);
            dst = -1;

            var expanded = File.ReadAllBytes(destPath);

            // Confirm the codec's byte count against the header.
            if (expanded.Length != written || expanded.Length != declared) return null;

            return expanded;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        finally
        {
            // Runs on every path, including the early null returns. Temp-file deletion errors are
            // ignored.
            if (src >= 0) LZClose(src);
            if (dst >= 0) LZClose(dst);
            try { File.Delete(sourcePath); } catch (IOException) { }
            try { File.Delete(destPath); } catch (IOException) { }
        }
    }
}
