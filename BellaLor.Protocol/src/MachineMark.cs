namespace BellaLor.Protocol;

/// <summary>This machine's <c>MachineMark</c> as the client holds it, for the calls that carry it.
///
/// The value is read through <see cref="Accessor"/>, which the hosting layer assigns. Until one is assigned,
/// <see cref="Current"/> reads nothing.</summary>
public static class MachineMark
{
    /// <summary>The reader, returning <see langword="null"/> until the hosting layer hands one in.</summary>
    public static Func<string?> Accessor { get; set; } = () => null;

    /// <summary>The current mark, or <see langword="null"/> while there is none. Safe to call from any startup
    /// path: a reader that throws, or a blank value, answers <see langword="null"/>.</summary>
    public static string? Current
    {
        get
        {
            // Every exception type is caught, including a NullReferenceException when Accessor
            // itself has been set to null.
            try
            {
                // Trimming first makes a whitespace-only value come out as null, not as an empty
                // mark.
                var value = Accessor()?.Trim();
                return value is { Length: > 0 } ? value : null;
            }
            catch (Exception) { return null; }
        }
    }
}
