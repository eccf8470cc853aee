using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BellaLor.Parser;

/// <summary>
/// Computes the Authenticode image hash of a PE file, shared by the containing
/// CMS signature and Windows' own catalog lookup (the CI/CatDB hash table).
///
/// CI normalises every regenerable byte before hashing: the checksum, the
/// security data directory entry and the certificate table itself. Hashing the
/// file verbatim instead would only ever match the tiny minority of binaries
/// that have no signature at all, which made the check useless for production
/// drivers.
/// </summary>
public static class AuthenticodeHash
{
    /// <summary>
    /// Returns null when the input is not a recognisable PE image or the hash
    /// algorithm is not available.
    /// </summary>
    public static byte[]? TryCompute(ReadOnlySpan<byte> file, HashAlgorithmName algorithm)
    {
        if (!TryGetLayout(file, out int checksum, out int certDir, out int certStart, out int certSize))
            return null;

        using var hash = CreateHash(algorithm);
        if (hash is null)
            return null;

        hash.AppendData(file[..checksum]);
        // The hash resumes after the 4 checksum bytes and stops at the security directory entry.
        // Example: PE header at 0x80 gives optional header 0x98, checksum 0xD8 and, for PE32, the
        // certificate entry at 0x118.
        hash.AppendData(file.Slice(checksum + 4, certDir - (checksum + 4)));

        int imageEnd = (certSize > 0 && certStart > 0 && certStart <= file.Length)
                     ? certStart
                     : file.Length;
        // A table that starts before the end of the directory entry would make a negative slice
        // length, so the image is rejected instead.
        if (imageEnd < certDir + 8)
            return null;
        // The 8-byte security directory entry is skipped. The certificate table itself is left out
        // only when it starts inside the file and has a nonzero size; otherwise hashing runs to
        // end of file.
        hash.AppendData(file.Slice(certDir + 8, imageEnd - (certDir + 8)));

        return hash.GetHashAndReset();
    }

    private static IncrementalHash? CreateHash(HashAlgorithmName algorithm)
    {
        // An unknown algorithm name throws, which is turned into the null result.
        try { return IncrementalHash.CreateHash(algorithm); }
        catch (CryptographicException) { return null; }
    }

    private static bool TryGetLayout(ReadOnlySpan<byte> file,
        out int checksumOffset, out int certDirOffset, out int certStart, out int certSize)
    {
        checksumOffset = certDirOffset = certStart = certSize = 0;

        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
            return false;

        int peOffset = BinaryPrimitives.ReadInt32LittleEndian(file[60..]);
        if (peOffset < 0 || peOffset > file.Length - 24)
            return false;

        if (file[peOffset] != 'P' || file[peOffset + 1] != 'E' || file[peOffset + 2] != 0 || file[peOffset + 3] != 0)
            return false;

        int optOffset = peOffset + 24;
        if (optOffset + 2 > file.Length)
            return false;

        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(file[optOffset..]);
        int dataDirOffset = magic switch
        {
            0x010B => optOffset + 96,   // PE32
            0x020B => optOffset + 112,  // PE32+
            _      => -1,
        };
        if (dataDirOffset < 0)
            return false;

        // The checksum sits at offset 64 in both PE32 and PE32+ optional headers.
        checksumOffset = optOffset + 64;
        // The security directory is data directory index 4, and each entry is 8 bytes, hence +32.
        certDirOffset = dataDirOffset + 32;
        // The checksum must lie before the directory entry so the slice between them never has a
        // negative length.
        if (certDirOffset + 8 > file.Length || checksumOffset + 4 > certDirOffset)
            return false;

        certStart = BinaryPrimitives.ReadInt32LittleEndian(file[certDirOffset..]);
        certSize  = BinaryPrimitives.ReadInt32LittleEndian(file[(certDirOffset + 4)..]);
        return true;
    }

    /// <summary>True when the bytes are a PE image whose layout can be parsed.</summary>
    public static bool IsPortableExecutable(ReadOnlySpan<byte> file) =>
        TryGetLayout(file, out _, out _, out _, out _);
}
