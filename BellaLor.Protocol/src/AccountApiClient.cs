using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BellaLor.Protocol;

/// <summary>
/// The account calls behind a Pro key and the claimed-PCs list: look at a key, redeem it, read
/// this machine's licence back, and list, rename or release the seats of the signed-in account.
/// Every call is a JSON POST under <c>api/v1/account/</c>; a session token goes out as
/// <c>Authorization: Bearer</c>.
/// </summary>
public sealed class AccountApiClient
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public AccountApiClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        // An explicit argument wins, then the DMX_API_URL environment variable, then production.
        _baseUri = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor.example").TrimEnd('/') + "/");
    }

    /// <summary>What the key shows before it is spent; null when it could not be looked at.</summary>
    public async Task<CodeInspection?> InspectAsync(string code, string computerId, string? token = null, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/code/inspect", new { code, computerId }, token, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<CodeInspection>(Json, ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Spends the key on this computer. Problem is null once it is redeemed, else the reason to
    /// show; Affiliate is the partner's mark the server hands back with it.
    /// </summary>
    public async Task<RedeemResult> RedeemAsync(string code, string computerId, string? email, string? token = null, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/code/redeem", new { code, computerId, email }, token, ct).ConfigureAwait(false);
            var answer = await ReadAsync<ProblemDto>(response, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode && answer is not null && string.IsNullOrEmpty(answer.Problem))
                return new RedeemResult(null, answer.Affiliate ?? "");
            return new RedeemResult(answer?.Problem is { Length: > 0 } problem ? problem : Strings.Api_CodeNotAccepted, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new RedeemResult(Strings.Api_Offline, "");
        }
    }

    /// <summary>
    /// This computer's licence; null when it has none or it cannot be read. None is the server's
    /// own no (404: no licence for this PC), false for no answer.
    /// </summary>
    public async Task<(MachineLicence? Licence, bool None)> LicenceAsync(string computerId, string? token, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/licence", new { computerId }, token, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (await response.Content.ReadFromJsonAsync<MachineLicence>(Json, ct).ConfigureAwait(false), false)
                : (null, response.StatusCode == HttpStatusCode.NotFound);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return (null, false);
        }
    }

    /// <summary>
    /// The seats of the signed-in account. Empty when the server refuses or answers wrongly;
    /// throws <see cref="HttpRequestException"/> when it cannot be reached.
    /// </summary>
    public async Task<IReadOnlyList<LicenceSeat>> SeatsAsync(string token, string machineId, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/seats", new { machineId }, token, ct).ConfigureAwait(false);
            var answer = await ReadAsync<SeatsDto>(response, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? answer?.Seats ?? [] : [];
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A timeout is being offline too, and callers catch only that.
            throw new HttpRequestException("the account server did not answer in time", ex);
        }
    }

    /// <summary>
    /// Names a seat. Null once renamed, else the reason; throws <see cref="HttpRequestException"/>
    /// when the server cannot be reached.
    /// </summary>
    public async Task<string?> RenameSeatAsync(string token, long seatId, string name, string machineId, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/seats/rename", new { seatId, name, machineId }, token, ct).ConfigureAwait(false);
            return await ProblemAsync(response, Strings.Api_PcNotRenamed, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException("the account server did not answer in time", ex);
        }
    }

    /// <summary>
    /// Takes Pro off a seat. Null once released, else the reason, offline included. The removal
    /// endpoint wants the seat line in <c>machineId</c>; this computer goes as <c>computerId</c>.
    /// </summary>
    public async Task<string?> ReleaseSeatAsync(string token, long seatId, string machineId, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/seats/release", new { machineId = seatId, computerId = machineId }, token, ct).ConfigureAwait(false);
            return await ProblemAsync(response, Strings.Api_PcNotReleased, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return Strings.Api_Offline;
        }
    }

    /// <summary>
    /// Signs the account in on this computer. Ok carries the account with its session token;
    /// Rejected is the server saying no (401/403); NetworkError is no answer at all; any other
    /// answer, a 2xx without a token included, is Unavailable.
    /// </summary>
    public async Task<AccountApiOutcome> SignInAsync(string email, string password, string computerId, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/signin", new { email, password, computerId }, null, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new AccountApiOutcome(AccountApiResult.Rejected, new AccountEntitlement(),
                    (await ProblemAsync(response, Strings.Api_SignInRejected, ct).ConfigureAwait(false))!);
            var account = response.IsSuccessStatusCode ? await ReadAsync<AccountEntitlement>(response, ct).ConfigureAwait(false) : null;
            // A token that never runs out cannot be kept (AccountStore drops it), so it counts as no token.
            if (account is not { Token.Length: > 0, TokenExpiresUtc: not null })
                return new AccountApiOutcome(AccountApiResult.Unavailable, new AccountEntitlement(), Strings.Api_SignInUnavailable);
            return new AccountApiOutcome(AccountApiResult.Ok, account,
                !account.IsPro ? Strings.Api_SignedInFree
                : account.ProUntil is { } until && !account.ProForever ? string.Format(Strings.Api_SignedInProUntil, until.ToString("d MMM yyyy"))
                : Strings.Api_SignedInPro);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new AccountApiOutcome(AccountApiResult.NetworkError, new AccountEntitlement(), Strings.Api_Offline);
        }
    }

    /// <summary>
    /// Whether the session token is still honoured: Valid with the account as the server has it
    /// now, Rejected on 401/403 (sign out), else Unreachable (keep what is stored).
    /// </summary>
    public async Task<SessionCheck> CheckSessionAsync(string token, string computerId, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/account/session", new { computerId }, token, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new SessionCheck(SessionState.Rejected, new AccountEntitlement());
            var account = response.IsSuccessStatusCode ? await ReadAsync<AccountEntitlement>(response, ct).ConfigureAwait(false) : null;
            return new SessionCheck(account is null ? SessionState.Unreachable : SessionState.Valid, account ?? new AccountEntitlement());
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new SessionCheck(SessionState.Unreachable, new AccountEntitlement());
        }
    }

    private async Task<HttpResponseMessage> PostAsync(string path, object body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
        {
            Content = JsonContent.Create(body, options: Json),
        };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        // The body is buffered before the response comes back, so the deadline covers it too.
        return await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>Null on a 2xx; else the server's own "problem", or the fallback.</summary>
    private static async Task<string?> ProblemAsync(HttpResponseMessage response, string fallback, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return null;
        var answer = await ReadAsync<ProblemDto>(response, ct).ConfigureAwait(false);
        return answer?.Problem is { Length: > 0 } problem ? problem : fallback;
    }

    /// <summary>The body as JSON, or null when it is not.</summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record ProblemDto(string? Problem, string? Affiliate);

    private sealed record SeatsDto(IReadOnlyList<LicenceSeat>? Seats);
}
