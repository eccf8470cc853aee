/*
 * Describes one driver roll-back and posts it as JSON to the server's driver-revert endpoint,
 * reporting whether the server confirmed it recorded it. ReportAsync first turns away reports that
 * lack a positive PackageId or a non-blank Hmd5. It then calls TrySendAsync up to three times,
 * with a two-second pause between tries. TrySendAsync sorts each try into recorded, retryable or
 * final, and each try gets its own 15-second limit linked to the caller's token.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BellaLor.Protocol;

/// <summary>
/// One driver roll-back and how it ended, as sent to the server.
/// </summary>
public sealed record DriverRevertReport
{
    public long PackageId { get; init; }

    public int Result { get; init; }

    public string? ComputerId { get; init; }

    public string Hmd5 { get; init; } = "";

    public string FromVersion { get; init; } = "";

    public string ToVersion { get; init; } = "";

    public string? FoundVersion { get; init; }

    public bool RebootRequired { get; init; }

    public int Devices { get; init; }

    public int? ErrorCode { get; init; }

    public string? DeviceClass { get; init; }

    public bool WasFaulty { get; init; }

    public string? RestorePoint { get; init; }

    public int OsBuild { get; init; }

    public int OsMajor { get; init; }

    public int OsMinor { get; init; }

    public string? ClientVersion { get; init; }
}

/// <summary>
/// Sends a DriverRevertReport to <c>POST /api/v1/driver-revert</c>.
/// </summary>
public sealed class RevertReportClient
{
    private readonly HttpClient _http;

    private readonly Uri _endpoint;

    /// <summary>
    /// Web defaults read property names without regard to case, so a reply field "recorded" binds
    /// to Recorded.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private const int Attempts = 3;

    private static readonly TimeSpan BetweenAttempts = TimeSpan.FromSeconds(2);

    public RevertReportClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        // The base URL is the argument, else DMX_API_URL, else the default. Trailing slashes are
        // trimmed and one is added so the relative path is appended rather than replacing the last
        // path segment.
        var baseUri = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.updates.example").TrimEnd('/') + "/");
        _endpoint = new Uri(baseUri, "api/v1/driver-revert");
    }

    /// <summary>
    /// <c>true</c> once the server has recorded it. A server that did not answer, or a network
    /// that dropped, is retried - briefly, and a few times.
    /// </summary>
    public async Task<bool> ReportAsync(DriverRevertReport report, CancellationToken ct = default)
    {
        if (report.PackageId <= 0 || string.IsNullOrWhiteSpace(report.Hmd5))
        {
            return false;
        }

        for (var attempt = 1; ; attempt++)
        {
            var (sent, retry) = await TrySendAsync(report, ct).ConfigureAwait(false);
            // Example: two 5xx replies and then a recorded success return true on attempt 3; a
            // third 5xx would return false, since attempt has reached Attempts.
            if (sent || !retry || attempt >= Attempts)
            {
                return sent;
            }

            try
            {
                await Task.Delay(BetweenAttempts, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancel during the pause ends with false instead of throwing.
                return false;
            }
        }
    }

    private async Task<(bool Done, bool Retry)> TrySendAsync(DriverRevertReport report, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);

            using var response = await _http.PostAsJsonAsync(_endpoint, report, Json, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 4xx is not retried; a 5xx is.
                return (Done: false, Retry: (int)response.StatusCode >= 500);
            }

            var body = await response.Content.ReadFromJsonAsync<RecordedDto>(Json, cts.Token).ConfigureAwait(false);
            // A success status whose body is null or lacks recorded true counts as not sent, and
            // it is not retried.
            return (Done: body?.Recorded == true, Retry: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // A cancel caused by the per-try timeout is retried; a cancel from the caller's token
            // stops the retries.
            return (Done: false, Retry: ex is not OperationCanceledException || !ct.IsCancellationRequested);
        }
    }

    private sealed record RecordedDto(bool Recorded);
}
