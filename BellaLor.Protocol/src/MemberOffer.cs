using System.Globalization;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>One deal shown to this member, parsed off the wire. Everything other than the id, name, sales page and price
/// is optional.</summary>
public sealed record MemberOffer(
    [property: JsonPropertyName("memberOfferId")] int MemberOfferId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("term")] string? Term,
    [property: JsonPropertyName("websiteUrl")] string WebsiteUrl,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("listPrice")] decimal? ListPrice,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("logo")] byte[]? Logo = null,
    [property: JsonPropertyName("screenshots")] MemberOfferShot[]? Screenshots = null,
    [property: JsonPropertyName("description")] string? Description = null)
{
    /// <summary>The asking price with its currency. Nothing here converts between currencies.</summary>
    public string PriceText => Money(Price);

    /// <summary>The earlier price, or <see langword="null"/> when there is no real discount to show.</summary>
    public string? ListPriceText => HasDiscount ? Money(ListPrice!.Value) : null;

    /// <summary>True only when a list price above a positive asking price was given.</summary>
    public bool HasDiscount => ListPrice is { } above && above > Price && Price > 0;

    /// <summary>The markdown computed from the two prices, rounded to a whole percent. Null exactly when
    /// <see cref="HasDiscount"/> is false.</summary>
    public string? DiscountText
    {
        get
        {
            if (!HasDiscount) return null;
            // HasDiscount guarantees ListPrice > Price > 0, so the division is safe. Price 30
            // against 40 gives 25. A 12.5 markdown rounds to 13. Near-equal prices can still show
            // 0, and tiny prices can show 100.
            var percent = Math.Round((1m - Price / ListPrice!.Value) * 100m, MidpointRounding.AwayFromZero);
            // The sign is a typographic minus, not a hyphen. Invariant culture keeps the digits
            // the same in every locale.
            return "−" + percent.ToString("0", CultureInfo.InvariantCulture) + "%";
        }
    }

    /// <summary>The host of <see cref="WebsiteUrl"/>, followed by its path when that is more than the root, or
    /// <see langword="null"/> when the address is not an absolute http or https one.</summary>
    public string? WebsiteHost
    {
        get
        {
            if (!Uri.TryCreate(WebsiteUrl, UriKind.Absolute, out var uri)) return null;
            // Absolute addresses with any other scheme, such as file or ftp, yield null.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
            // A path of "/deals/" shows as the host followed by "/deals". The port, query and
            // fragment are never shown.
            var isRoot = uri.AbsolutePath is "/" or "";
            return uri.Host + (isRoot ? "" : uri.AbsolutePath.TrimEnd('/'));
        }
    }

    /// <summary>A price formatted with two decimals: a dollar sign for USD or no currency, otherwise the currency code
    /// followed by a space.</summary>
    private string Money(decimal value)
    {
        // A missing currency is shown as dollars.
        var currency = Currency ?? "USD";
        // The comparison is case-sensitive, so "usd" prints as "usd 9.50". 9.5 in EUR prints as
        // "EUR 9.50".
        return (currency == "USD" ? "$" : currency + " ") + value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}

/// <summary>One screenshot of an offer: its id and its size in bytes.</summary>
public sealed record MemberOfferShot(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("bytes")] int Bytes);
