/*
 * Runs the api/v1 JSON clients through StubHandler. The catalogue match posts device hashes and
 * flags only the candidates the upgrade rule accepts. The package download resumes a partial file
 * and checks its SHA-256 against the ETag. The report clients post to their own endpoints under
 * their retry and skip rules. The release and offer clients read their JSON replies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using BellaLor.Protocol;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Protocol.Wire;

namespace BellaLor.Tests.Protocol;

/// <summary>The api/v1 JSON clients: match, package, reports, release, offers.</summary>
public class V1ClientTests
{
    [Fact]
    public async Task Catalogue_match_sends_the_ids_and_keeps_only_real_upgrades()
    {
        var old = Device(@"PCI\VEN_8086&DEV_15B8", "1.0.0.0", "2020-01-01");
        var newer = Device(@"PCI\VEN_10EC&DEV_8168", "3.0.0.0", "2024-06-01");
        // noBus has an empty connection, so the filter keeps it out of the request.
        var noBus = Device(@"VEN_1&DEV_2", connection: "");
        string Candidate(string version, string date) =>
            $$"""{"packageId":7,"version":"{{version}}","driverDate":"{{date}}","isSigned":true,"viaCompatibleId":false,"rank":0,"provider":"Maker"}""";
        var handler = new StubHandler((request, body) =>
        {
            Assert.Equal("/api/v1/match", request.RequestUri!.AbsolutePath);
            return StubHandler.Json($$"""
                {"devices":[{"key":"{{old.Hmd5.ToUpperInvariant()}}","candidates":[{{Candidate("2.0.0.0", "2024-01-01")}}]},
                            {"key":"{{newer.Hmd5}}","candidates":[{{Candidate("2.0.0.0", "2023-01-01")}}]}],"elapsedMs":3}
                """);
        });

        var matches = await new CatalogueApiClient(new HttpClient(handler), Base).MatchAsync([old, newer, noBus], 10, 0, 19045, "x64");

        var sent = Json(handler.Seen.Single().Body);
        Assert.Equal(1, (int)sent["osProduct"]!);
        Assert.Equal([old.Hmd5, newer.Hmd5], sent["hwids"]!.AsArray().Select(h => (string)h!["hmd5"]!));
        // Both devices come back with package 7, but only the real upgrade is flagged.
        Assert.Equal([(old.Hmd5, true, 7L), (newer.Hmd5, false, 7L)], matches!.Select(m => (m.Hmd5, m.UpdateAvailable, m.PackageId)));
    }

    [Theory]
    [InlineData(500, "{}")]
    [InlineData(200, "{not json")]
    public async Task Catalogue_match_is_null_on_a_server_error_or_an_unreadable_reply(int status, string reply)
    {
        var handler = new StubHandler((_, _) => StubHandler.Json(reply, (HttpStatusCode)status));
        // A 500 and a body that is not JSON both give null.
        Assert.Null(await new CatalogueApiClient(new HttpClient(handler), Base).MatchAsync([Device(@"PCI\VEN_1&DEV_2")], 10, 0, 19045, "x64"));
    }

    [Fact]
    public async Task Package_download_resumes_with_its_etag_and_checks_the_sha256()
    {
        var whole = RandomNumberGenerator.GetBytes(5000);
        // The ETag is the quoted SHA-256 hex of the whole file, and the client checks the finished
        // file against it.
        var etag = $"\"{Convert.ToHexString(SHA256.HashData(whole))}\"";
        using var dir = new TempDir();
        var dest = dir.File("pkg.zip");
        // A 2000-byte .part file and its saved ETag stand for a download that was cut off.
        File.WriteAllBytes(dest + ".part", whole[..2000]);
        File.WriteAllText(dest + ".part.etag", etag);
        var handler = new StubHandler((request, _) =>
        {
            Assert.Equal("/api/v1/package/77", request.RequestUri!.AbsolutePath);
            // A range starting at 5000, the full length, gets a 416.
            if (request.Headers.Range!.ToString() == "bytes=5000-") return new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable);
            Assert.Equal("bytes=2000-", request.Headers.Range!.ToString());
            // Resuming asks for the bytes from 2000 on and sends the saved ETag in If-Range, so
            // under HTTP rules a changed file would come back whole.
            Assert.Equal(etag, request.Headers.IfRange!.EntityTag!.Tag);
            var reply = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(whole[2000..]) };
            reply.Headers.ETag = new EntityTagHeaderValue(etag);
            return reply;
        });

        var result = await new PackageApiClient(new HttpClient(handler), Base, "k").DownloadAsync(77, dest);

        Assert.Equal(PackageDownloadResult.Ok, result);
        Assert.Equal(whole, File.ReadAllBytes(dest));
        // Once the finished file is in place, the ETag sidecar is removed.
        Assert.False(File.Exists(dest + ".part.etag"));

        // A whole partial, left by a move that failed, gets a 416 and is dropped so the next call starts over.
        File.WriteAllBytes(dest + ".part", whole);
        File.WriteAllText(dest + ".part.etag", etag);
        Assert.Equal(PackageDownloadResult.NetworkError, await new PackageApiClient(new HttpClient(handler), Base, "k").DownloadAsync(77, dest));
        // The 416 gives NetworkError and deletes the .part, so the next attempt starts from zero.
        Assert.False(File.Exists(dest + ".part"));
    }

    [Theory]
    [InlineData(404, PackageDownloadResult.NotFound)]
    [InlineData(401, PackageDownloadResult.NotPermitted)]
    [InlineData(500, PackageDownloadResult.NetworkError)]
    [InlineData(200, PackageDownloadResult.ChecksumMismatch)]
    public async Task Package_download_answers_each_failure_with_its_own_result(int status, PackageDownloadResult expected)
    {
        using var dir = new TempDir();
        var handler = new StubHandler((_, _) =>
        {
            var reply = new HttpResponseMessage((HttpStatusCode)status) { Content = new ByteArrayContent([1, 2, 3]) };
            // Every reply carries an ETag of 64 a's, which is not the SHA-256 of the bytes 1, 2,
            // 3, so a 200 ends in ChecksumMismatch.
            reply.Headers.ETag = new EntityTagHeaderValue($"\"{new string('a', 64)}\"");
            return reply;
        });

        Assert.Equal(expected, await new PackageApiClient(new HttpClient(handler), Base, "k").DownloadAsync(5, dir.File("p.zip")));
        // None of these outcomes leaves a file at the destination.
        Assert.False(File.Exists(dir.File("p.zip")));
    }

    [Fact]
    public async Task Reports_and_release_reach_their_endpoints_and_read_the_answers()
    {
        var handler = new StubHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/install-outcome" or "/api/v1/driver-revert" or "/api/v1/scan" => StubHandler.Json("""{"recorded":true}"""),
            "/api/v1/install-failure" => StubHandler.Json("{}"),
            "/api/v1/machine/link" => StubHandler.Json("""{"linked":true}"""),
            "/api/v1/version" => StubHandler.Json("""{"update":{"version":"18.1","fileName":"BellaLor 18.1.exe","sha256":"","sizeBytes":4,"notes":"n"}}"""),
            "/api/v1/version/download/BellaLor%2018.1.exe" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3, 4]) },
            "/api/v1/version/outcome" => StubHandler.Json("{}"),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var http = new HttpClient(handler);
        using var dir = new TempDir();

        // The eight requests land in handler.Seen in call order: outcome, revert, scan, failure,
        // link, version check, download and release outcome.
        Assert.True(await new InstallReportClient(http, Base).ReportAsync(new InstallOutcomeReport { PackageId = 7, Hwid = @"PCI\VEN_1&DEV_2", Result = (int)InstallResult.RolledBack }));
        Assert.True(await new RevertReportClient(http, Base).ReportAsync(new DriverRevertReport { PackageId = 7, Hmd5 = "abc", Result = (int)RevertResult.WentBack }));
        Assert.True(await new ScanReportClient(http, Base).ReportAsync(new ScanReport { ComputerId = "PC-1", DevicesScanned = 40 }));
        Assert.True(await new FailureReportClient(http, Base, "rk").SendAsync(new InstallFailureReport { PackageId = 7, Message = "code 10" }));
        Assert.True(await new MachineLinkClient(http, Base).LinkAsync(new MachineLink { OldId = "OLD-ID-0001", NewId = "NEW-ID-0002" }));
        var release = new ReleaseClient(http, Base, "pk");
        var offer = await release.CheckAsync("18.0", "PC-1");
        // The download path carries the file name with its space escaped as %20, and the call
        // returns null for this reply.
        Assert.Null(await release.DownloadAsync(offer!.FileName, dir.File("setup.exe"), offer.SizeBytes));
        await release.ReportAsync("installed", "PC-1", "18.0", "18.1");

        var seen = handler.Seen.Select(s => (Path: s.Request.RequestUri!.AbsolutePath, s.Body)).ToList();
        Assert.Equal(8, seen.Count);
        Assert.Equal((int)InstallResult.RolledBack, (int)Json(seen[0].Body)["result"]!);
        // The scan report names its count devices_scanned, unlike the camelCase fields of the
        // other reports.
        Assert.Equal(40, (int)Json(seen[2].Body)["devices_scanned"]!);
        // The failure client sends its key in the X-DMX-Key header.
        Assert.Equal("rk", handler.Seen[3].Request.Headers.GetValues("X-DMX-Key").Single());
        Assert.Equal("NEW-ID-0002", (string)Json(seen[4].Body)["newId"]!);
        Assert.Equal("installed", (string)Json(seen[7].Body)["outcome"]!);
    }

    [Theory]
    [InlineData(new[] { 500, 503, 200 }, true, 3)]
    [InlineData(new[] { 400 }, false, 1)]
    [InlineData(new[] { 500, 500, 500 }, false, 3)]
    public async Task Install_outcome_retries_server_errors_but_not_refusals(int[] statuses, bool recorded, int requests)
    {
        var calls = 0;
        // calls indexes the status list and counts the requests.
        var handler = new StubHandler((_, _) => StubHandler.Json("""{"recorded":true}""", (HttpStatusCode)statuses[calls++]));
        var report = new InstallOutcomeReport { PackageId = 7, Hwid = @"PCI\VEN_1&DEV_2" };

        Assert.Equal(recorded, await new InstallReportClient(new HttpClient(handler), Base).ReportAsync(report));
        Assert.Equal(requests, calls);
    }

    [Theory]
    [InlineData(0L, "abc")]
    [InlineData(7L, null)]
    public async Task Revert_report_with_no_package_or_device_sends_nothing(long packageId, string? hmd5)
    {
        var handler = new StubHandler((_, _) => StubHandler.Json("""{"recorded":true}"""));
        // A PackageId of 0 or a null Hmd5 returns false without sending anything.
        Assert.False(await new RevertReportClient(new HttpClient(handler), Base).ReportAsync(new DriverRevertReport { PackageId = packageId, Hmd5 = hmd5! }));
        Assert.Empty(handler.Seen);
    }

    [Theory]
    [InlineData(200, """{"recorded":false}""")]
    [InlineData(200, "<html>")]
    [InlineData(500, """{"recorded":true}""")]
    public async Task Scan_report_counts_only_a_recorded_answer(int status, string reply)
    {
        var handler = new StubHandler((_, _) => StubHandler.Json(reply, (HttpStatusCode)status));
        Assert.False(await new ScanReportClient(new HttpClient(handler), Base).ReportAsync(new ScanReport { DevicesScanned = 3 }));
    }

    [Fact]
    public async Task Offers_are_read_and_a_dead_listener_is_no_offer()
    {
        var handler = new StubHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/offer" => StubHandler.Json("""{"offer":{"offerId":3,"variantCode":"pro-1y","displayPrice":19.95,"currency":"EUR","headline":"Go Pro"}}"""),
            "/api/v1/member-offers/app" => StubHandler.Json("""{"offers":[{"memberOfferId":9,"name":"Backup","term":"1y","websiteUrl":"https://example.test","price":9.5,"listPrice":20,"currency":"EUR"}]}"""),
            _ => StubHandler.Json("{}", HttpStatusCode.InternalServerError),
        });
        var http = new HttpClient(handler);

        var offer = await new OfferClient(http, Base, "pk").PickAsync("post-install", "PC-1", "18.0");
        var members = await new MemberOfferClient(http, Base, "pk").OffersAsync("PC-1", "aff");
        // The ladder request hits an unrouted path and gets a 500, which comes back as an empty
        // list.
        var ladder = await new OfferClient(http, Base, "pk").LadderAsync("post-install");

        Assert.Equal(("pro-1y", 19.95m), (offer!.VariantCode, offer.DisplayPrice));
        // HasDiscount is true here, with a price of 9.5 under a list price of 20.
        Assert.Equal((9, true), (members.Single().MemberOfferId, members.Single().HasDiscount));
        Assert.Empty(ladder);
        Assert.Equal("post-install", (string)Json(handler.Seen[0].Body)["placement"]!);
        // The member-offer request carries the affiliate passed in.
        Assert.Equal("aff", (string)Json(handler.Seen[1].Body)["affiliate"]!);
    }
}
