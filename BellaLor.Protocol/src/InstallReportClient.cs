using System.Net.Http.Json;
using System.Text.Json;

namespace BellaLor.Protocol;

/// <summary>
/// Sends the per-install outcome report to the hosted install API
/// (<c>/api/v1/install-outcome</c>).
/// </summary>
public sealed class InstallReportClient
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly System.Uri _endpoint;

    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    // Budget for a single attempt, covering both the POST and reading its response body.
    private static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(15);
    private const int Attempts = 3;

    // Pause between a retryable failure and the next attempt.
    private static readonly System.TimeSpan BetweenAttempts = System.TimeSpan.FromSeconds(2);

    public InstallReportClient(System.Net.Http.HttpClient http, string? baseUrl = null)
    {
        _http = http;
        _endpoint = new System.Uri(new System.Uri(
            (baseUrl
             ?? System.Environment.GetEnvironmentVariable("DMX_API_URL")
             ?? "https://api.driverupdates.example").TrimEnd('/') + "/"),
            "api/v1/install-outcome");
    }

    /// <summary>
    /// Posts one finished outcome: a write is complete only when the response body reads
    /// <c>{"recorded":true}</c>. Up to <see cref="Attempts"/> attempts, each within
    /// <see cref="Timeout"/>, retried on 5xx or a network, JSON or timeout error. 4xx stops at
    /// once (a client error a retry cannot fix), and cancellation stops the whole thing.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> ReportAsync(
        InstallOutcomeReport report, System.Threading.CancellationToken ct = default)
    {
        // The server keys the row on the device and the package; without them there is
        // nothing to store.
        if (report.Hwid.Trim().Length == 0 || report.PackageId <= 0)
        {
            return false;
        }

        for (var attempt = 1; ; attempt++)
        {
            var (done, retryable) = await TrySendAsync(report, ct).ConfigureAwait(false);
            // With Attempts at 3 and a 2-second pause, a run of retryable failures costs at most
            // three 15-second attempts plus two pauses, about 49 seconds.
            if (done || !retryable || attempt >= Attempts)
            {
                return done;
            }

            try
            {
                // A cancel during the pause ends the loop as not done instead of throwing to the
                // caller.
                await System.Threading.Tasks.Task.Delay(BetweenAttempts, ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One attempt. (done, retryable): done = the row was confirmed recorded by the response
    /// body; retryable = 5xx or a caught error that was not a cancellation by the caller.
    /// </summary>
    private async System.Threading.Tasks.Task<(bool Done, bool Retryable)> TrySendAsync(
        InstallOutcomeReport report, System.Threading.CancellationToken ct)
    {
        try
        {
            // Linked to the caller's token so either a caller cancel or this attempt's own
            // 15-second limit stops the POST and the body read.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            using var response = await _http.PostAsJsonAsync(
                    _endpoint, report, Json, timeout.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // 5xx is retryable; 4xx and other non-success codes, such as 3xx left unfollowed,
                // stop at once.
                return (false, (int)response.StatusCode >= 500);
            }

            // The proof is the response body, not the 200: {"recorded":true} means a row
            // actually landed.
            var recorded = await response.Content
                .ReadFromJsonAsync<RecordedDto>(Json, timeout.Token)
                .ConfigureAwait(false);
            // A 200 whose body says false or JSON null counts as not done and is not retried,
            // since the server answered.
            return (recorded?.Recorded == true, false);
        }
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException
                                    or System.Text.Json.JsonException
                                    or System.OperationCanceledException)
        {
            // A timeout arrives as OperationCanceledException, like an explicit cancel: it is
            // retryable only when the caller's token did not ask for the stop.
            return (false, ex is not System.OperationCanceledException || !ct.IsCancellationRequested);
        }
    }

    private sealed record RecordedDto(bool Recorded);
}
