using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>Where to buy a key and where to write to us, as the server answered it.</summary>
public sealed record PartnerLinksAnswer(
    [property: JsonPropertyName("purchaseLink")] string? PurchaseLink,
    [property: JsonPropertyName("contactLink")] string? ContactLink);
