using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>The request to link a machine a member already used to the one this install now runs on, and which build is
/// asking.</summary>
public sealed record MachineLink
{
    /// <summary>The <c>MachineMark</c> the member's existing install holds.</summary>
    public string OldId { get; init; } = "";
    /// <summary>The mark the install now stands on. Only sent while the two differ.</summary>
    public string NewId { get; init; } = "";
    /// <summary>The version of the client making the request.</summary>
    public string? ClientVersion { get; init; }
}

/// <summary>Sends a <see cref="MachineLink"/> to the server. Best-effort: a call the server cannot answer simply reports
/// <c>false</c>.</summary>
public sealed class MachineLinkClient(HttpClient http, string? baseUrl = null)
{
    /// <summary>
    /// Web defaults put the record on the wire in camelCase (oldId, newId, clientVersion) and read
    /// "linked" in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The trailing slash is needed so the relative path is appended to any path in the base
    /// address rather than replacing its last segment. An explicit baseUrl wins over the
    /// environment variable.
    /// </summary>
    private readonly Uri _endpoint = new(new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor-service.example").TrimEnd('/') + "/"),
        "api/v1/machine/link");

    /// <summary><c>true</c> once the server has linked the member's record onto this machine. Network, JSON and timeout
    /// failures are answered with <c>false</c>.</summary>
    public async Task<bool> LinkAsync(MachineLink link, CancellationToken ct = default)
    {
        // Ids shorter than eight characters, or two identical ids, give nothing to link.
        if (link.OldId.Length < 8 || link.NewId.Length < 8 || string.Equals(link.OldId, link.NewId, StringComparison.Ordinal)) return false;
        // Only the three exception kinds below are turned into false. Any other exception reaches
        // the caller.
        try
        {
            // The caller's token and the ten-second deadline can each cancel the request. A
            // caller's own cancellation also answers false rather than throwing.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(Timeout);
            using var response = await http
                .PostAsJsonAsync(_endpoint, link, Json, deadline.Token)
                .ConfigureAwait(false);
            // A non-success status answers false without reading the body.
            if (!response.IsSuccessStatusCode) return false;
            // The same deadline also bounds reading the body.
            var answer = await response.Content.ReadFromJsonAsync<LinkedDto>(Json, deadline.Token).ConfigureAwait(false);
            // An empty JSON null body, or a missing field, counts as not linked.
            return answer?.Linked ?? false;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or OperationCanceledException) { return false; }
    }

    /// <param name="Linked">Whether the server linked the record onto the new machine.</param>
    private sealed record LinkedDto(bool Linked);
}
