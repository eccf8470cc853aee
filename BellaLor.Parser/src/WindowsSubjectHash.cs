using System.Security.Cryptography;

namespace BellaLor.Parser;

/// <summary>
/// The hashes Windows files a catalog member under: the Authenticode image hash of a PE
/// file, the hash of the whole file for anything else.
/// </summary>
public static class WindowsSubjectHash
{
    /// <summary>
    /// Uppercase hex, SHA-256 first, then SHA-1, in the form DriverCatalog.MemberHashes holds.
    /// </summary>
    public static IEnumerable<string> Compute(byte[] content)
    {
        foreach (HashAlgorithmName algorithm in new[] { HashAlgorithmName.SHA256, HashAlgorithmName.SHA1 })
        {
            // Not a PE (or one whose layout cannot be hashed): the flat hash is what Windows looks up.
            byte[] digest = AuthenticodeHash.TryCompute(content, algorithm)
                ?? CryptographicOperations.HashData(algorithm, content);
            yield return Convert.ToHexString(digest);
        }
    }
}
