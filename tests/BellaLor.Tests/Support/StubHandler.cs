/*
 * Stands in for the network in HTTP client tests: each request's body is read, the pair is
 * recorded in arrival order, and the test's callback builds the reply.
 */
using System.Net;

namespace BellaLor.Tests.Support;

/// <summary>An HttpMessageHandler that hands each request to the test, which checks it and answers as the server would.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read as text before the callback runs, so the callback and later checks of
        // Seen both get it; a request with no content records null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Seen.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Text(string text, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(text) };
}
