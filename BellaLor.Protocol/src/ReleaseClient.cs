using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>
/// Talks to the version surface of the server: whether an update is on offer, downloading the
/// build, and telling the server how an update came out.
/// </summary>
public sealed class ReleaseClient
{
    /// <summary>
    /// How long an update check or an outcome report may take.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long a download may go without receiving anything before it is given up.
    /// </summary>
    private static readonly TimeSpan NoProgressFor = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;

    private readonly Uri _baseUri;

    private readonly string _key;

    /// <summary>
    /// The package key sent with every request; `DMX_PACKAGE_KEY` overrides it.
    /// </summary>
    private const string DefaultKey = "YOUR_PACKAGE_KEY";

    public ReleaseClient(HttpClient http, string? baseUrl = null, string? key = null)
    {
        _http = http;
        _baseUri = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.updates.example").TrimEnd('/') + "/");
        // An explicit key wins, then the environment variable, then the default.
        _key = key ?? Environment.GetEnvironmentVariable("DMX_PACKAGE_KEY") ?? DefaultKey;
    }

    /// <summary>
    /// Asks whether an update is on offer for this machine. "Nothing to do", a server that does
    /// not answer and a refused request all come back the same way - null.
    /// </summary>
    public async Task<ReleaseOnOffer?> CheckAsync(string version, string computerId, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "api/v1/version"))
            {
                Content = JsonContent.Create(new { version, computerId }),
            };
            request.Headers.Add("X-DMX-Key", _key);

            // Linked so either the caller's token or the 15-second cap ends the request; both
            // surface as a null result, not an exception.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Patience);
            using var response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // A body without "update", or a JSON null body, also means nothing is on offer.
            return (await response.Content.ReadFromJsonAsync<CheckResponse>(cts.Token))?.Update;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the build to `toPath`. Null on success; otherwise a reason that can be shown
    /// or logged.
    /// </summary>
    public async Task<string?> DownloadAsync(string fileName, string toPath, long expectedBytes, CancellationToken ct = default)
    {
        try
        {
            var url = new Uri(_baseUri, "api/v1/version/download/" + Uri.EscapeDataString(fileName));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-DMX-Key", _key);
            // Headers only, so the body is streamed to disk rather than held in memory. Only ct
            // bounds this wait; the stall timer starts afterwards.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return $"the server answered {(int)response.StatusCode} {response.StatusCode}";
            }

            await using var source = await response.Content.ReadAsStreamAsync(ct);
            // Any existing file at toPath is overwritten.
            await using var target = File.Create(toPath);

            // No progress for two whole minutes is a dead line, not a slow one. The deadline
            // slides on every read so an honest download of any size still gets through, and is
            // linked with ct so a caller's own cancel still wins.
            using var stall = new CancellationTokenSource(NoProgressFor);
            using var either = CancellationTokenSource.CreateLinkedTokenSource(ct, stall.Token);

            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, either.Token)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), either.Token);
                // Resets the deadline to two minutes from now after each chunk written.
                stall.CancelAfter(NoProgressFor);
            }

            // Closed first, so the size read below counts the bytes still buffered in the stream.
            await target.DisposeAsync();
            // A file of the wrong size is removed rather than handed on.
            var got = new FileInfo(toPath).Length;
            // An expectedBytes of zero or less turns the size check off.
            if (expectedBytes > 0 && got != expectedBytes)
            {
                File.Delete(toPath);
                return $"{got:N0} bytes arrived and the manifest said {expectedBytes:N0}";
            }

            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // Best-effort removal of a partial file; a failed delete is swallowed so the
            // download's own error is still the one returned.
            try
            {
                if (File.Exists(toPath))
                {
                    File.Delete(toPath);
                }
            }
            catch (Exception cleanUp) when (cleanUp is IOException or UnauthorizedAccessException)
            {
            }

            return $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>
    /// Tells the server how one machine's update came out. Failures are ignored.
    /// </summary>
    public async Task ReportAsync(string outcome, string computerId, string fromVersion, string toVersion, string? detail = null, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "api/v1/version/outcome"))
            {
                Content = JsonContent.Create(new { outcome, computerId, fromVersion, toVersion, detail }),
            };
            request.Headers.Add("X-DMX-Key", _key);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Patience);
            // The response is disposed unread and its status is never checked, so a refused report
            // is ignored as well.
            using var response = await _http.SendAsync(request, cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A report either arrives or it does not - the update has already happened.
        }
    }

    /// <summary>
    /// Maps the JSON field "update"; any other fields in the body are dropped.
    /// </summary>
    private sealed record CheckResponse(
        [property: JsonPropertyName("update")] ReleaseOnOffer? Update);
}
