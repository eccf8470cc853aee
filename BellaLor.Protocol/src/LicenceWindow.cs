namespace BellaLor.Protocol;

/// <summary>
/// The licence on file — its state, expiry, held term and price — and the price-ladder rows
/// offered against it.
/// </summary>
public sealed record LicenceWindow
{
    public string State { get; init; } = "none";
    public DateTime? ExpiresUtc { get; init; }
    public bool AutoRenews { get; init; }
    public string? HeldTerm { get; init; }
    public decimal? HeldPrice { get; init; }
    public string? HeldCurrency { get; init; }
    public IReadOnlyList<LicenceRung> Rungs { get; init; } = Array.Empty<LicenceRung>();

    /// <summary>
    /// These are exact, case-sensitive matches on State. An unrecognised state makes all three
    /// false, while the default "none" makes NothingOnFile true.
    /// </summary>
    public bool IsLifetime => State == "lifetime";
    public bool RenewsItself => State == "auto";
    public bool NothingOnFile => State == "none";
}
