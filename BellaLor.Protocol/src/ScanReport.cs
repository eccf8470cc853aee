/*
 * ScanReport holds one scan's counters, and its attributes give each a snake_case JSON name.
 * ScanReportClient posts a report to a fixed endpoint and returns the server's "recorded" reply as
 * a bool. A report with no scanned devices is dropped before any request is made. A non-success
 * status, an empty reply, or any HTTP, JSON or cancellation failure also gives false. The caller's
 * token and a 10-second deadline bound the whole call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>The scan counters sent to the server.</summary>
public sealed record ScanReport
{
    [JsonPropertyName("computer_id")] public string ComputerId { get; init; } = "";
    [JsonPropertyName("devices_scanned")] public int DevicesScanned { get; init; }
    [JsonPropertyName("devices_with_update")] public int DevicesWithUpdate { get; init; }
    [JsonPropertyName("devices_without_driver")] public int DevicesWithoutDriver { get; init; }
    /// <summary>
    /// With these serializer options, a null value is written as JSON null rather than left out.
    /// </summary>
    [JsonPropertyName("missing_drivers_offered")] public int? MissingDriversOffered { get; init; }
    [JsonPropertyName("downloads_available")] public int DownloadsAvailable { get; init; }
    [JsonPropertyName("first_scan")] public bool FirstScan { get; init; }
    [JsonPropertyName("os_build")] public int OsBuild { get; init; }
    [JsonPropertyName("os_major")] public int OsMajor { get; init; }
    [JsonPropertyName("os_minor")] public int OsMinor { get; init; }
    [JsonPropertyName("client_version")] public string ClientVersion { get; init; } = "";

    [JsonPropertyName("wmi_unavailable")] public bool WmiUnavailable { get; init; }
    [JsonPropertyName("install_pressed")] public int InstallPressed { get; init; }

    [JsonPropertyName("blocked_by_allowance")] public int BlockedByAllowance { get; init; }

    [JsonPropertyName("cancelled_at_confirm")] public int CancelledAtConfirm { get; init; }

    [JsonPropertyName("download_failed")] public int DownloadFailed { get; init; }

    [JsonPropertyName("cancelled_restore_off")] public int CancelledRestoreOff { get; init; }

    [JsonPropertyName("refused_no_rollback")] public int RefusedNoRollback { get; init; }

    [JsonPropertyName("batch_runs")] public int BatchRuns { get; init; }

    [JsonPropertyName("list_seen")] public int ListSeen { get; init; }

    [JsonPropertyName("selection_made")] public int SelectionMade { get; init; }

    [JsonPropertyName("batch_offer_shown")] public int BatchOfferShown { get; init; }
}

/// <summary>POST /api/v1/scan. Any failure reads as a quiet false; the call is
/// bounded by a deadline so a hung request cannot hold the caller.</summary>
public sealed class ScanReportClient
{
    /// <summary>
    /// Web defaults read property names case-insensitively, so a "recorded" field binds to
    /// RecordedDto.Recorded.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private HttpClient _http;
    private readonly Uri _endpoint;

    public ScanReportClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        _endpoint = new Uri(new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL")
            ?? "https://api.bellalor.example").TrimEnd('/') + "/"), "api/v1/scan");
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public async Task<bool> ReportAsync(ScanReport report, CancellationToken ct = default)
    {
        // Nothing seen is nothing to count.
        if (report.DevicesScanned <= 0)
            return false;

        try
        {
            // Linked to the caller's token: a cancel there still aborts.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers both the send and the body read, so together they get 10
            // seconds.
            deadline.CancelAfter(Timeout);

            using var response = await _http.PostAsJsonAsync(_endpoint, report, Json, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;
            // Only a reply body whose recorded field is true gives true; a JSON null body gives
            // false.
            return (await response.Content.ReadFromJsonAsync<RecordedDto>(Json, deadline.Token).ConfigureAwait(false))?.Recorded ?? false;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // A cancel from the caller also ends here as false instead of throwing.
            return false;
        }
    }

    private sealed record RecordedDto(bool Recorded);
}
