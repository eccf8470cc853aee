using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BellaLor.Protocol;

/// <summary>
/// Sends a message to support (<c>POST api/v1/support/send</c>) and reads back the threads this
/// machine filed (<c>POST api/v1/support/threads</c>). The send answers with the thread id and
/// the support session, which this process then carries on its calls through
/// <see cref="AddSession"/>.
/// </summary>
public sealed class SupportClient
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive reads; the enums go by
    /// name through their own converters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private const string SessionHeader = "X-Support-Session";

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public SupportClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        // An explicit argument wins, then the DMX_API_URL environment variable, then production.
        _baseUri = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor.example").TrimEnd('/') + "/");
    }

    /// <summary>The support session the server handed this process; null until a message went.</summary>
    private static string? Session { get; set; }

    /// <summary>Puts the support session on the request, when there is one.</summary>
    public static void AddSession(HttpRequestMessage request)
    {
        if (Session is { Length: > 0 } session)
            request.Headers.TryAddWithoutValidation(SessionHeader, session);
    }

    /// <summary>
    /// Files a new thread: the message, the collected details (each a name and its text) and the
    /// attached files. Gives the new thread's id, or the problem to show.
    /// </summary>
    public async Task<(string? ThreadId, string? Problem)> SendAsync(
        SupportCategory category, string subject, string body, string? email,
        IEnumerable<(string Name, string Text)> bundle, IEnumerable<(string FileName, byte[] Bytes)> files,
        CancellationToken ct = default)
    {
        var message = new
        {
            category,
            subject,
            body,
            email,
            bundle = bundle.Select(item => new { name = item.Name, text = item.Text }),
            files = files.Select(file => new { name = file.FileName, bytes = file.Bytes }),
        };

        try
        {
            using var response = await PostAsync("api/v1/support/send", message, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return (null, Strings.Support_TooManyRequests);
            if (!response.IsSuccessStatusCode)
                return (null, Strings.Support_NotAccepted);

            var answer = await response.Content.ReadFromJsonAsync<SentDto>(Json, ct).ConfigureAwait(false);
            if (answer?.ThreadId is not { Length: > 0 } threadId)
                return (null, Strings.Support_NotAccepted);
            if (answer.Session is { Length: > 0 } session)
                Session = session;
            return (threadId, null);
        }
        catch (JsonException)
        {
            return (null, Strings.Support_NotAccepted);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return (null, Strings.Support_CouldNotReachTheServer);
        }
    }

    /// <summary>
    /// The threads named, as the server has them now; a thread it no longer has is left out. Null
    /// when the server could not be asked or answered wrongly.
    /// </summary>
    public async Task<IReadOnlyList<SupportThreadView>?> ThreadsAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostAsync("api/v1/support/threads", new { ids }, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (await response.Content.ReadFromJsonAsync<ThreadsDto>(Json, ct).ConfigureAwait(false))?.Threads
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
        {
            Content = JsonContent.Create(body, options: Json),
        };
        AddSession(request);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        return await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
    }

    private sealed record SentDto(string? ThreadId, string? Session);

    private sealed record ThreadsDto(IReadOnlyList<SupportThreadView>? Threads);
}
