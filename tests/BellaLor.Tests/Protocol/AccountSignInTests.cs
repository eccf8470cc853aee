/*
 * Runs AccountApiClient against a StubHandler that records each request. Sign-in posts the email,
 * password and computer ID and returns the account with its token. Failures split three ways: 401
 * or 403 is Rejected, other server errors or a reply with no token is Unavailable, and a thrown
 * request is NetworkError. The session check likewise separates a refusal from no answer.
 */
using System.Net;
using BellaLor.Protocol;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Protocol.Wire;

namespace BellaLor.Tests.Protocol;

/// <summary>AccountApiClient's sign-in and session check: the token comes back, and a refusal is told apart from no answer.</summary>
public class AccountSignInTests
{
    /// <summary>
    /// A full account reply; the session test also returns it, so a valid session carries this
    /// email.
    /// </summary>
    const string Account = """{"email":"a@b.test","isPro":false,"maxPcs":0,"token":"tok","tokenExpiresUtc":"2030-01-01T00:00:00Z"}""";

    [Fact]
    public async Task Sign_in_gives_the_account_with_its_token()
    {
        var handler = new StubHandler((request, _) => request.RequestUri!.AbsolutePath == "/api/v1/account/signin"
            ? StubHandler.Json(Account)
            : new HttpResponseMessage(HttpStatusCode.NotFound));

        var outcome = await new AccountApiClient(new HttpClient(handler), Base).SignInAsync("a@b.test", "pw", "PC-1");

        Assert.Equal((AccountApiResult.Ok, "tok", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
            (outcome.Result, outcome.Account.Token, outcome.Account.TokenExpiresUtc));
        var sent = Json(handler.Seen[0].Body);
        Assert.Equal(("a@b.test", "pw", "PC-1"), ((string)sent["email"]!, (string)sent["password"]!, (string)sent["computerId"]!));
    }

    [Theory]
    [InlineData(401, """{"problem":"Wrong password."}""", AccountApiResult.Rejected)]
    [InlineData(403, "{}", AccountApiResult.Rejected)]
    [InlineData(500, "{}", AccountApiResult.Unavailable)]
    [InlineData(200, """{"email":"a@b.test","token":""}""", AccountApiResult.Unavailable)]
    [InlineData(0, "", AccountApiResult.NetworkError)]
    public async Task Sign_in_tells_a_refusal_from_no_answer(int status, string reply, AccountApiResult expected)
    {
        var handler = new StubHandler((_, _) => status == 0 ? throw new HttpRequestException("down") : StubHandler.Json(reply, (HttpStatusCode)status));

        var outcome = await new AccountApiClient(new HttpClient(handler), Base).SignInAsync("a@b.test", "pw", "PC-1");

        Assert.Equal(expected, outcome.Result);
        // A 401 that names a problem shows that text; every other outcome shows the resource
        // string for its result.
        Assert.Equal(status == 401 ? "Wrong password." : expected switch
        {
            AccountApiResult.Rejected => BellaLor.Strings.Api_SignInRejected,
            AccountApiResult.Unavailable => BellaLor.Strings.Api_SignInUnavailable,
            _ => BellaLor.Strings.Api_Offline,
        }, outcome.Message);
    }

    [Theory]
    [InlineData(200, SessionState.Valid)]
    [InlineData(401, SessionState.Rejected)]
    [InlineData(503, SessionState.Unreachable)]
    [InlineData(0, SessionState.Unreachable)]
    public async Task Session_check_signs_out_only_on_a_refusal(int status, SessionState expected)
    {
        // The stub answers only the session path with the bearer token tok in the Authorization
        // header; anything else gets a 404 and would fail the Valid case.
        var handler = new StubHandler((request, _) => status == 0
            ? throw new HttpRequestException("down")
            : request.RequestUri!.AbsolutePath == "/api/v1/account/session" && request.Headers.Authorization?.ToString() == "Bearer tok"
                ? StubHandler.Json(status == 200 ? Account : "{}", (HttpStatusCode)status)
                : new HttpResponseMessage(HttpStatusCode.NotFound));

        var check = await new AccountApiClient(new HttpClient(handler), Base).CheckSessionAsync("tok", "PC-1");

        // Only Rejected asks for sign-out. A 503 or a thrown request is Unreachable and keeps the
        // user signed in. Any state but Valid leaves the account email empty.
        Assert.Equal((expected, expected == SessionState.Rejected), (check.State, check.ShouldSignOut));
        Assert.Equal(expected == SessionState.Valid ? "a@b.test" : "", check.Account.Email);
    }
}
