using System.Runtime.InteropServices;
using System.Text;

namespace BellaLor.App;

/// <summary>
/// The country of the place the Windows is used from — the home country.
/// </summary>
/// <remarks>
/// Read with <c>GetUserGeoID</c> for the nation class and <c>GetGeoInfo</c> for its two-letter code.
/// </remarks>
internal static class HomeLocation
{
    /// <summary>GEOCLASS_NATION.</summary>
    private const int Nation = 16;

    /// <summary>GEO_ISO2 — the country's two-letter code.</summary>
    private const int Iso2 = 4;

    /// <summary>GEOID_NOT_AVAILABLE — what the call answers when there is nothing to give.</summary>
    private const int NotAvailable = -1;

    [DllImport("kernel32.dll")]
    private static extern int GetUserGeoID(int geoClass);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetGeoInfo(
        int location,
        int geoType,
        StringBuilder? geoData,
        int geoDataCount,
        short langId);

    /// <summary>
    /// Read once on first use and kept for the life of the process; a change of home country later
    /// is not seen.
    /// </summary>
    private static readonly Lazy<string?> Value = new(Read);

    /// <summary>
    /// The country geographic identifier belongs to, as two letters, or <c>null</c> where none is
    /// available.
    /// </summary>
    internal static string? Country => Value.Value;

    private static string? Read()
    {
        try
        {
            // Returns -1 when no nation is set, which is the only failure value checked here.
            int geoId = GetUserGeoID(Nation);
            if (geoId == NotAvailable)
            {
                return null;
            }

            // With a null buffer and size 0 the call returns the length needed, including the
            // terminating null.
            int count = GetGeoInfo(geoId, Iso2, null, 0, 0);
            if (count <= 0)
            {
                return null;
            }

            var builder = new StringBuilder(count);
            // Zero means the second call failed even though the first reported a size.
            if (GetGeoInfo(geoId, Iso2, builder, count, 0) == 0)
            {
                return null;
            }

            // Anything other than exactly two letters becomes null, so callers see either an
            // upper-case code or nothing.
            string code = builder.ToString().Trim();
            return code.Length == 2 && char.IsLetter(code[0]) && char.IsLetter(code[1])
                ? code.ToUpperInvariant()
                : null;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Only a missing DLL or entry point is swallowed; other exceptions reach the caller.
            return null;
        }
    }
}
