using System.Net.Http.Json;
using System.Text.Json;

namespace BellaLor.Protocol;

/// <summary>
/// Sends an <see cref="InstallFailureReport"/> to the report endpoint. Best-effort by
/// design: every expected error is swallowed here and the caller just reads the bool.
/// </summary>
public sealed class FailureReportClient
{
    // Sent as a fixed header on every request. Resolved in this order: the explicit
    // argument, then the DMX_REPORT_KEY environment variable, then this built-in value.
    const string DefaultKey = "<report-key>";

    /// <summary>
    /// Web defaults serialize properties in camelCase, so the JSON field names differ from the C#
    /// names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The client is supplied by the caller and is never disposed here.
    /// </summary>
    private HttpClient _http;

    private readonly Uri _endpoint;
    private readonly string? _key;

    // A diagnostic has to stand down: the install either worked or already failed.
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public FailureReportClient(HttpClient http, string? baseUrl = null, string? key = null)
    {
        _http = http;
        // An explicit argument wins, then the DMX_API_URL environment variable, then production.
        var origin = (baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL")
            ?? "https://api.vendor.example").TrimEnd('/') + "/";
        // The origin always ends in exactly one slash, so the relative path is appended to it
        // rather than replacing its last segment.
        _endpoint = new Uri(new Uri(origin), "api/v1/install-failure");
        _key = Resolve(key);
    }

    /// <summary>
    /// An empty explicit key counts as absent. The environment value "off", in any case, disables
    /// sending; an unset or empty variable falls back to the built-in key.
    /// </summary>
    private static string? Resolve(string? explicitKey)
    {
        if (explicitKey is { Length: > 0 })
        {
            return explicitKey;
        }

        var env = Environment.GetEnvironmentVariable("DMX_REPORT_KEY");
        if (string.Equals(env, "off", StringComparison.OrdinalIgnoreCase))
        {
            return null;      // opted out for this session: send nothing
        }

        return string.IsNullOrEmpty(env) ? DefaultKey : env;
    }

    /// <summary>
    /// POSTs the report. Returns false — and is otherwise silent — when there is no key, the
    /// endpoint is unreachable, times out, or refuses the body.
    /// </summary>
    public async Task<bool> SendAsync(InstallFailureReport report, CancellationToken ct = default)
    {
        // A null key means reporting is switched off, so nothing goes on the wire.
        if (_key is null)
        {
            return false;
        }

        try
        {
            // Linking keeps the caller's token working while adding the 30-second cap; a
            // cancellation from either source surfaces as OperationCanceledException.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(Timeout);

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(report, options: Json),
            };
            request.Headers.Add("X-DMX-Key", _key);

            using var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            // A non-success status is reported as false rather than thrown.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // Any other exception type still propagates to the caller.
            return false;
        }
    }
}
