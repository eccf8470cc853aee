using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>
/// The app's channel to the member-offer promotion: which promotion to show, that it was shown,
/// whether someone clicked, and the screenshot it is to be painted with.
///
/// This is a *protocol* client. It knows the wire — one POST for "which offer", one for each
/// event, one GET for the image — and nothing about a window, an installer, or a licence. The
/// shell decides whether to ask and what to do with the answer.
///
/// Failure here is not an error the caller has to design for: an offer is an optional extra,
/// so every method returns "nothing" rather than throwing, and the app simply has no offer that
/// day. That is also why there is no `Result`/`OperationResult` shaping — the surface is small
/// enough that the honest representation of "not available" is absence, not a failure object.
/// </summary>
public sealed class MemberOfferClient
{
    /// <summary>How long the app has to hear back about the offer at all. Past this the call
    /// gives up and returns nothing.</summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);

    readonly HttpClient _http;

    public MemberOfferClient(HttpClient http, string? baseUrl = null, string? key = null)
    {
        this._http = http;
        // DMX_API_URL is an explicit override, so it wins over the release default.
        _baseUri = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor.example").TrimEnd('/') + "/");
        _key = key ?? Environment.GetEnvironmentVariable("DMX_PACKAGE_KEY") ?? DefaultKey;
    }

    /// <summary>The app's key, used when neither the caller nor the environment supplies one.</summary>
    const string DefaultKey = "YOUR_PACKAGE_KEY";
    readonly Uri _baseUri;
    readonly string _key;

    // ---- Reading the promotion ------------------------------------------------

    /// <summary>Any offer for this computer? Empty when there is none (or the check could not be reached).</summary>
    public async Task<IReadOnlyList<MemberOffer>> OffersAsync(string computerId, string? affiliate, CancellationToken ct = default)
    {
        // No request is made without a computer id, and the caller sees the same empty list as for
        // an unreachable server.
        if (string.IsNullOrEmpty(computerId))
            return Array.Empty<MemberOffer>();
        var response = await PostAsync<OffersResponse>("api/v1/member-offers/app", new { computerId, affiliate }, ct);
        // A failed call and a body without "offers" both come back as an empty list.
        return response?.Offers ?? Array.Empty<MemberOffer>();
    }

    /// <summary>The app opened the offer window.</summary>
    public Task OpenedAsync(string computerId, string? affiliate, CancellationToken ct = default) =>
        PostAsync<EventResponse>("api/v1/member-offers/app/event", new { memberOfferId = 0, computerId, evt = "opened", affiliate }, ct);

    /// <summary>The window is on screen.</summary>
    public Task ShownAsync(int memberOfferId, string computerId, string? affiliate, CancellationToken ct = default) =>
        PostAsync<EventResponse>("api/v1/member-offers/app/event", new { memberOfferId, computerId, evt = "shown", affiliate }, ct);

    /// <summary>"No thanks — just take me to the site." Recorded, opens nothing.</summary>
    public Task WebsiteAsync(int memberOfferId, string computerId, string? affiliate, CancellationToken ct = default) =>
        PostAsync<EventResponse>("api/v1/member-offers/app/event", new { memberOfferId, computerId, evt = "website", affiliate }, ct);

    /// <summary>"Yes please" — hands back the checkout page for the app to open. Null when there is
    /// nowhere to send them, or when the call did not get through.</summary>
    public async Task<string?> ClickedAsync(int memberOfferId, string computerId, string? affiliate, CancellationToken ct = default)
    {
        var response = await PostAsync<EventResponse>("api/v1/member-offers/app/event", new { memberOfferId, computerId, evt = "clicked", affiliate }, ct);
        return response?.CheckoutUrl;
    }

    /// <summary>The PNG the window is to be painted with, or nothing when it cannot be had.</summary>
    public async Task<byte[]?> ScreenshotAsync(int id, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, $"api/v1/member-offers/screenshot/{id.ToString(CultureInfo.InvariantCulture)}"));
            request.Headers.Add("X-DMX-Key", _key);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The image gets its own 30-second limit instead of Patience. Cancelling ct still
            // stops it early through the linked source.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await _http.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(timeout.Token) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or NotSupportedException) { return null; }
    }

    async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path)) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-DMX-Key", _key);
            request.Headers.AcceptLanguage.ParseAdd(CultureInfo.CurrentUICulture.Name);
            SupportClient.AddSession(request);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The caller's token is linked in, so either its cancellation or the 8-second Patience
            // ends the call, and both come back as null rather than throwing.
            timeout.CancelAfter(Patience);
            using var response = await _http.SendAsync(request, timeout.Token);
            // A non-success status gives null, just like a network failure, so callers cannot tell
            // the two apart.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(timeout.Token) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or NotSupportedException or JsonException)
        {
            return null;
        }
    }

    sealed record OffersResponse([property: JsonPropertyName("offers")] MemberOffer[] Offers);
    sealed record EventResponse([property: JsonPropertyName("recorded")] bool Recorded, [property: JsonPropertyName("checkoutUrl")] string? CheckoutUrl);
}

/// <summary>
/// Which offer placements go only to a *free* app. The server picks the offers too, and can say
/// no where this says yes; this is the one client-side rule about audience.
/// </summary>
public static class OfferAudience
{
    public static bool IsForFreeUsersOnly(string? placement) =>
        placement != null && Array.IndexOf(FreeUsersOnly, placement) >= 0;

    static readonly string[] FreeUsersOnly = { "post-install", "daily-limit" };
}
