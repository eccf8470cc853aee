namespace BellaLor.Protocol;

/// <summary>One price-ladder row. Role is <c>renew</c>, <c>upgrade</c>, or by default
/// <c>buy</c>, so the UI never has to guess which string means what.</summary>
public sealed record LicenceRung
{
    public string Role { get; init; } = "buy";
    public int VariantId { get; init; }
    public string OfferCode { get; init; } = "";
    public string VariantCode { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public decimal? DisplayPrice { get; init; }
    public string? Currency { get; init; }
    public string? Term { get; init; }
    public string? Headline { get; init; }
    public string? Detail { get; init; }
    public decimal? ListPrice { get; init; }
    public bool IsRecommended { get; init; }
    public string? Url { get; init; }

    /// <summary>
    /// Role is matched exactly and case-sensitively. The default "buy", or any other value, leaves
    /// both IsRenew and IsUpgrade false.
    /// </summary>
    public bool IsRenew => Role == "renew";
    public bool IsUpgrade => Role == "upgrade";
}
