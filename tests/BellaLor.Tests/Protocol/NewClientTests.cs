/*
 * Runs the api/v1 account, support and upload clients through StubHandler routes keyed on the
 * request path, then reads the recorded requests back in call order to check what was sent. The
 * failure tests pin each method's contract. Depending on the method, a failure gives null, a
 * resource-string problem, an empty list or false, or the exception is let through.
 */
using System.Net;
using BellaLor.Protocol;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Protocol.Wire;

namespace BellaLor.Tests.Protocol;

/// <summary>AccountApiClient, SupportClient and UploadClient.</summary>
public class NewClientTests
{
    [Fact]
    public async Task Account_api_inspects_redeems_and_manages_the_seats()
    {
        // Seats and rename answer only with the bearer token tok. Release answers 409 with a
        // problem text. Any unrouted path gets 401.
        var handler = new StubHandler((request, body) =>
        {
            var auth = request.Headers.Authorization?.ToString();
            return request.RequestUri!.AbsolutePath switch
            {
                "/api/v1/account/code/inspect" => StubHandler.Json("""{"state":"redeemed","productCode":"PRO","seats":2,"seatsUsed":2,"heldBy":"b@x.test"}"""),
                "/api/v1/account/code/redeem" => StubHandler.Json("""{"problem":null,"affiliate":"partner-7"}"""),
                "/api/v1/account/licence" => StubHandler.Json("""{"licenceId":42,"productCode":"PRO","expiresUtc":null,"seats":2,"seatsUsed":1}"""),
                "/api/v1/account/seats" when auth == "Bearer tok" =>
                    StubHandler.Json("""{"seats":[{"seatId":7,"computerId":"PC-TEST-0001","isThisPc":true,"seatName":"Desk","seats":2,"seatsUsed":1}]}"""),
                "/api/v1/account/seats/rename" when auth == "Bearer tok" => StubHandler.Json("{}"),
                "/api/v1/account/seats/release" => StubHandler.Json("""{"problem":"That PC is not on your licence."}""", HttpStatusCode.Conflict),
                _ => StubHandler.Json("{}", HttpStatusCode.Unauthorized),
            };
        });
        var client = new AccountApiClient(new HttpClient(handler), Base);

        // The six calls run in order, so handler.Seen[0] through Seen[5] are inspect, redeem,
        // licence, seats, rename and release.
        var found = await client.InspectAsync("ABCD-1234", "PC-TEST-0001");
        var (error, mime) = await client.RedeemAsync("ABCD-1234", "PC-TEST-0001", null, "tok");
        var (licence, _) = await client.LicenceAsync("PC-TEST-0001", null);
        var seats = await client.SeatsAsync("tok", "PC-TEST-0001");
        var renamed = await client.RenameSeatAsync("tok", 7, "Kitchen", "PC-TEST-0001");
        var released = await client.ReleaseSeatAsync("tok", 7, "PC-TEST-0001");

        // The inspect reply is for a redeemed code with both of its two seats used, and it reads
        // as taken.
        Assert.True(found!.IsTaken);
        // RedeemAsync gives back a problem and an affiliate; a null problem with affiliate
        // partner-7 is a success.
        Assert.Equal((null, "partner-7"), (error, mime));
        Assert.Equal((42L, true), (licence!.LicenceId, licence.IsPro));
        // Label comes from seatName. ShortId here equals the last six characters of PC-TEST-0001.
        Assert.Equal(("Desk", "T-0001"), (seats.Single().Label, seats.Single().ShortId));
        // Rename and release give null on success and a problem text otherwise; here release gets
        // the text from the 409 reply.
        Assert.Null(renamed);
        Assert.Equal("That PC is not on your licence.", released);
        Assert.Equal("ABCD-1234", (string)Json(handler.Seen[0].Body)["code"]!);
        Assert.Equal("Kitchen", (string)Json(handler.Seen[4].Body)["name"]!);
        var release = Json(handler.Seen[5].Body);
        // Release sends the seat ID as machineId alongside the computer ID.
        Assert.Equal((7, "PC-TEST-0001"), ((int)release["machineId"]!, (string)release["computerId"]!));
    }

    [Fact]
    public async Task Account_api_failures_come_back_the_way_the_callers_read_them()
    {
        // offline throws in the handler as if the server could not be reached, and broken answers
        // every call with a 500 and a body that is not JSON.
        var offline = new AccountApiClient(new HttpClient(new StubHandler((_, _) => throw new HttpRequestException("down"))), Base);
        var broken = new AccountApiClient(new HttpClient(new StubHandler((_, _) => StubHandler.Text("oops", HttpStatusCode.InternalServerError))), Base);

        Assert.Null(await offline.InspectAsync("C", "PC"));
        Assert.Equal(BellaLor.Strings.Api_Offline, (await offline.RedeemAsync("C", "PC", null)).Problem);
        Assert.Equal(BellaLor.Strings.Api_Offline, await offline.ReleaseSeatAsync("t", 1, "PC"));
        // SeatsAsync alone lets a network failure through, yet it gives an empty list on a 500.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.SeatsAsync("t", "PC"));
        Assert.Empty(await broken.SeatsAsync("t", "PC"));
        // A server error gives redeem and rename their own problem strings instead of the offline
        // one.
        Assert.Equal(BellaLor.Strings.Api_CodeNotAccepted, (await broken.RedeemAsync("C", "PC", null)).Problem);
        Assert.Equal(BellaLor.Strings.Api_PcNotRenamed, await broken.RenameSeatAsync("t", 1, "n", "PC"));
    }

    [Theory]
    [InlineData(404, true)]
    [InlineData(500, false)]
    [InlineData(0, false)]
    public async Task Licence_read_tells_the_servers_none_from_no_answer(int status, bool none)
    {
        // Every status carries the same problem body, so the flag depends on the status alone.
        // Only 404 means the server has no licence; a 500 or a thrown request leaves it false. The
        // licence is null in every case.
        var handler = new StubHandler((_, _) => status == 0 ? throw new HttpRequestException("down")
            : StubHandler.Json("""{"problem":"There is no licence for this computer."}""", (HttpStatusCode)status));

        var (licence, saidNone) = await new AccountApiClient(new HttpClient(handler), Base).LicenceAsync("PC-1", null);

        Assert.Equal((null, none), (licence, saidNone));
    }

    [Fact]
    public async Task Support_sends_a_thread_reads_it_back_and_carries_the_session()
    {
        var handler = new StubHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/support/send" => StubHandler.Json("""{"threadId":"T-1001","session":"s-abc"}"""),
            "/api/v1/support/threads" => StubHandler.Json("""{"threads":[{"id":"T-1001","subject":"No sound","state":"AwaitingThem","updatedUtc":"2026-12-14T01:50:00Z","messages":["help","try this"]}]}"""),
            _ => StubHandler.Json("""{"offers":[]}"""),
        });
        var http = new HttpClient(handler);
        var support = new SupportClient(http, Base);

        var (threadId, problem) = await support.SendAsync(SupportCategory.PrivacyRequest, "No sound", "help", "a@b.test",
            [("Devices", "PCI\\VEN_1")], [("shot.png", new byte[] { 1, 2, 3 })]);
        // ThreadsAsync posts the thread IDs from SendAsync and reads each thread's state and
        // messages.
        var threads = await support.ThreadsAsync([threadId!]);
        // This MemberOfferClient shares the HttpClient, and its request must carry the session
        // that the send reply returned.
        await new MemberOfferClient(http, Base, "pk").OffersAsync("PC-1", null);

        Assert.Equal(("T-1001", null), (threadId, problem));
        var thread = Assert.Single(threads!);
        Assert.Equal((SupportState.AwaitingThem, 2), (thread.State, thread.Messages.Count));
        var sent = Json(handler.Seen[0].Body);
        // The category goes out by enum name, and each bundle entry by its name. The attachment
        // bytes 1, 2, 3 go out as the Base64 text AQID.
        Assert.Equal(("PrivacyRequest", "Devices", "AQID"), ((string)sent["category"]!, (string)sent["bundle"]![0]!["name"]!, (string)sent["files"]![0]!["bytes"]!));
        Assert.Equal("T-1001", (string)Json(handler.Seen[1].Body)["ids"]![0]!);
        Assert.Equal("s-abc", handler.Seen[2].Request.Headers.GetValues("X-Support-Session").Single());
    }

    [Theory]
    [InlineData(429, "{}", "TooMany")]
    [InlineData(500, "{}", "NotAccepted")]
    [InlineData(200, "{nope", "NotAccepted")]
    [InlineData(200, """{"threadId":""}""", "NotAccepted")]
    [InlineData(0, "", "Offline")]
    public async Task Support_send_gives_the_problem_to_show(int status, string reply, string which)
    {
        var handler = new StubHandler((_, _) => status == 0 ? throw new HttpRequestException("down") : StubHandler.Json(reply, (HttpStatusCode)status));
        // A 429 gives the too-many text. A 500, unreadable JSON or an empty threadId gives
        // not-accepted. A thrown request gives could-not-reach. The thread ID is null in every
        // case.
        var (threadId, problem) = await new SupportClient(new HttpClient(handler), Base).SendAsync(SupportCategory.Problem, "s", "b", null, [], []);

        Assert.Null(threadId);
        Assert.Equal(which switch
        {
            "TooMany" => BellaLor.Strings.Support_TooManyRequests,
            "NotAccepted" => BellaLor.Strings.Support_NotAccepted,
            _ => BellaLor.Strings.Support_CouldNotReachTheServer,
        }, problem);
    }

    [Fact]
    public async Task Upload_asks_then_sends_the_archive_with_its_md5()
    {
        using var dir = new TempDir();
        var zip = new TestPackage().Write(dir.Path);
        var md5 = Md5(File.ReadAllBytes(zip));
        var handler = new StubHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/upload/ask" => StubHandler.Json("""{"accepted":true,"undecided":false,"verdict":"wanted","reason":"","intakeId":501}"""),
            "/api/v1/upload/send" => StubHandler.Json($$"""{"stored":true,"bytes":{{new FileInfo(zip).Length}},"reason":""}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var client = new UploadClient(new HttpClient(handler), Base);

        var verdict = await client.AskAsync(new UploadAsk { InfName = "pkg.inf", Vid = "8086", DriverDate = new DateOnly(2024, 3, 14), DryRun = true });
        // SendAsync takes the intake ID from the ask verdict, the archive path and its MD5 hex.
        var receipt = await client.SendAsync(verdict.IntakeId!.Value, zip, md5);

        Assert.True(verdict.Accepted);
        Assert.Equal((true, new FileInfo(zip).Length), (receipt.Stored, receipt.Bytes));
        var ask = Json(handler.Seen[0].Body);
        // DriverDate is sent as a yyyy-MM-dd string.
        Assert.Equal(("pkg.inf", "2024-03-14", true), ((string)ask["infName"]!, (string)ask["driverDate"]!, (bool)ask["dryRun"]!));
        var form = handler.Seen[1].Body;
        Assert.Equal(("501", md5), (Field(form, "intakeId"), Field(form, "md5")));
        // The send is a form with intakeId and md5 fields and the archive as the file part, named
        // by its file name.
        Assert.Contains("name=file; filename=pkg.zip", form);
    }

    [Fact]
    public async Task Upload_stops_the_pass_on_a_server_error_or_an_unreadable_verdict()
    {
        var failing = new UploadClient(new HttpClient(new StubHandler((_, _) => StubHandler.Json("{}", HttpStatusCode.BadGateway))), Base);
        var garbled = new UploadClient(new HttpClient(new StubHandler((_, _) => StubHandler.Json("<html>"))), Base);
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("a.zip"), [1]);

        // AskAsync lets a 502 and a body that is not JSON through as exceptions, while SendAsync
        // reports a failed send as Stored false.
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.AskAsync(new UploadAsk()));
        await Assert.ThrowsAsync<System.Text.Json.JsonException>(() => garbled.AskAsync(new UploadAsk()));
        Assert.False((await failing.SendAsync(1, dir.File("a.zip"), "x")).Stored);
    }
}
