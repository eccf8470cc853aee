using System.Globalization;

namespace BellaLor.Protocol;

/// <summary>An offer shown to the user. <see cref="VariantId"/> identifies the concrete
/// product variant the offer applies to.</summary>
public sealed record OfferToShow
{
    public int OfferId { get; init; }
    public string OfferCode { get; init; } = "";
    public int VariantId { get; init; }
    public string VariantCode { get; init; } = "";
    public decimal? DisplayPrice { get; init; }
    public string? Currency { get; init; }
    public string? Term { get; init; }
    public string Headline { get; init; } = "";
    public string? Detail { get; init; }
    public string? CheckoutUrl { get; init; }
    /// <summary>Optional price before discount.</summary>
    public decimal? ListPrice { get; init; }
    public string PriceText => Money(DisplayPrice);
    /// <summary>Formatted list price, surfaced only when it is above the display price.
    /// Empty otherwise.</summary>
    public string ListPriceText => ListPrice is decimal list && DisplayPrice is decimal now && list > now
        ? Money(list) : "";
    public bool HasDiscount => ListPriceText.Length > 0;
    /// <summary>Derived savings percentage, "" unless a discount changes the price.</summary>
    public string SavingText
    {
        get
        {
            // HasDiscount already implies list > now. The list <= 0 check keeps the division away
            // from zero.
            if (!HasDiscount || ListPrice is not decimal list || DisplayPrice is not decimal now || list <= 0) return "";
            // Rounds half away from zero, so a list price of 20 and a display price of 15 give
            // "25", and 12.5% shows as "13".
            var percent = Math.Round((1 - now / list) * 100m,
                                     MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture);
            return Localised.Text("Offer_Save", [percent], "SAVE " + percent + "%");
        }
    }
    private string Money(decimal? amount)
    {
        if (amount is not decimal value) return "";
        var cur = Currency;
        // A null currency counts as USD. Other codes are prefixed, as in "EUR 9.99".
        string symbol = cur is "USD" or null ? "$" : cur + " ";
        // Formats with the current culture, unlike the invariant percentage.
        return symbol + value.ToString("0.00");
    }
}
