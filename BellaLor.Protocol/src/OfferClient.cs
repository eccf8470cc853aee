using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>Talks to the listener. A dead or unanswering listener reads as "no offer" rather than an error.</summary>
public sealed class OfferClient(HttpClient http, string? baseUrl = null, string? key = null)
{
    private const string DefaultKey = "<package-key>";

    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);

    private readonly HttpClient _http = http;
    /// <summary>
    /// The trailing slash matters: without it, resolving a relative path like "api/v1/offer"
    /// against a base with a path would replace its last segment instead of appending.
    /// </summary>
    private readonly Uri _baseUri = new(
        (baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor.example").TrimEnd('/') + "/");
    /// <summary>
    /// An explicit key wins, then the environment variable, then the built-in default.
    /// </summary>
    private readonly string _key = key ?? Environment.GetEnvironmentVariable("DMX_PACKAGE_KEY") ?? DefaultKey;

    public async Task<OfferToShow?> PickAsync(string placement, string computerId, string clientVersion, CancellationToken ct = default)
        => (await PostAsync<PickResponse>("api/v1/offer",
            new { placement, computer_id = computerId, client_version = clientVersion, device = MachineMark.Current }, ct))?.Offer;

    /// <summary>Every in-house offer that fits this placement. An unanswering listener is an empty list.</summary>
    public async Task<IReadOnlyList<OfferToShow>> LadderAsync(string placement, CancellationToken ct = default)
        => (await PostAsync<LadderResponse>("api/v1/offer/ladder",
            new { placement, device = MachineMark.Current }, ct))?.Offers ?? [];

    /// <summary>What the listener would offer this computer as a licence window, or <c>null</c> when it declines or can't be asked.</summary>
    public async Task<LicenceWindow?> LicenceWindowAsync(string computerId, CancellationToken ct = default)
        => await PostAsync<LicenceWindow>("api/v1/offer/licence-window",
            new { computer_id = computerId, device = MachineMark.Current }, ct);

    /// <summary>Reports that the offer was put on screen. Returns the impression id the clicks are reported against, or <c>null</c> when the listener is unreachable.</summary>
    public async Task<long?> ShownAsync(int variantId, string computerId, string clientVersion, bool isTest = false, string? surface = null, CancellationToken ct = default)
        => (await PostAsync<ShownResponse>("api/v1/offer/shown",
            new { variant_id = variantId, computer_id = computerId, client_version = clientVersion, test = isTest, surface }, ct))?.ImpressionId;

    /// <summary>Reports a click or a dismissal. The answer may carry a checkout_url, which comes back <c>null</c> when the listener is unreachable or gives none.</summary>
    public async Task<string?> EventAsync(long impressionId, string @event, CancellationToken ct = default)
        => (await PostAsync<EventResponse>("api/v1/offer/event",
            new { impression_id = impressionId, @event }, ct))?.CheckoutUrl;

    /// <summary>Every live in-house offer in one list, regardless of placement. An unanswering listener is an empty list, same as everywhere else here.</summary>
    public async Task<IReadOnlyList<OfferToShow>> PreviewAsync(CancellationToken ct = default)
        => (await PostAsync<PreviewResponse>("api/v1/offer/preview", new { }, ct))?.Offers ?? [];

    /// <summary>The next test step the listener names for this computer, with its offer, or <c>null</c> when there is no computer id, no step, or the listener will not say.</summary>
    public async Task<(string Step, OfferToShow Offer)?> NextTestStepAsync(string computerId, CancellationToken ct = default)
    {
        // Null or empty ids return before any request is made.
        if (string.IsNullOrEmpty(computerId))
        {
            return null;
        }
        // The client version here comes from the entry assembly, unlike the other calls, where the
        // caller supplies it.
        var response = await PostAsync<TestStepResponse>("api/v1/test/next",
            new { computer_id = computerId, client_version = AppVersion }, ct);
        // A missing or empty step means no test step even if an offer came back; with a step
        // present, the offer is passed on as given and may be null.
        return string.IsNullOrEmpty(response?.Step) ? null : (response!.Step!, response.Offer!);
    }

    /// <summary>
    /// Empty when there is no entry assembly or it carries no version.
    /// </summary>
    private static string AppVersion
        => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

    private sealed record PreviewResponse([property: JsonPropertyName("offers")] OfferToShow[] Offers);
    private sealed record LadderResponse([property: JsonPropertyName("offers")] OfferToShow[] Offers);
    private sealed record PickResponse([property: JsonPropertyName("offer")] OfferToShow? Offer);
    private sealed record ShownResponse([property: JsonPropertyName("impressionId")] long? ImpressionId);
    private sealed record EventResponse([property: JsonPropertyName("recorded")] bool Recorded, [property: JsonPropertyName("checkoutUrl")] string? CheckoutUrl);
    private sealed record TestStepResponse([property: JsonPropertyName("step")] string? Step, [property: JsonPropertyName("offer")] OfferToShow? Offer);

    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Add("X-DMX-Key", _key);
            // The current UI culture name goes out as Accept-Language; an invariant culture has an
            // empty name.
            request.Headers.AcceptLanguage.ParseAdd(CultureInfo.CurrentUICulture.Name);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the call after eight seconds or on the caller's token,
            // whichever comes first, and covers reading the body as well as sending.
            timeout.CancelAfter(Patience);
            using var response = await _http.SendAsync(request, timeout.Token);
            // A non-success status reads as "no offer", the same as an unreachable listener, so
            // callers never see the status code.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(timeout.Token) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or NotSupportedException or JsonException)
        {
            return null;
        }
    }
}
