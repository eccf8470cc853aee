/*
 * Tests the legacy form clients against tag-based replies. HardwareScanClient posts the devices as
 * a PHP-serialized file in a multipart form and reads back matches and a user record.
 * DriverDownloadClient fetches a descriptor for one match, then downloads the described file and
 * verifies it. AccountClient posts the email and reads the user record. Each test reads the sent
 * form back through handler.Seen and Wire.Field.
 */
using System.Net;
using BellaLor.Protocol;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Protocol.Wire;

namespace BellaLor.Tests.Protocol;

/// <summary>The legacy form endpoints: hardware-new.php, dwl/pro_real_download6.php, is-pro-v3.php.</summary>
public class LegacyClientTests
{
    [Fact]
    public async Task HardwareScan_posts_the_serialized_devices_and_reads_the_matches()
    {
        var device = Device(@"PCI\VEN_8086&DEV_15B8&REV_01");
        // The reply holds one match keyed by the device's Hmd5 plus an empty Hardware element,
        // which must be dropped because exactly one match is expected.
        var handler = new StubHandler((request, body) =>
        {
            Assert.Equal("/hardware-new.php", request.RequestUri!.AbsolutePath);
            return StubHandler.Text(
                $"<HardwareError>0</HardwareError><IDU>12</IDU><IS_PRO>Y</IS_PRO>" +
                $"<Hardware hmd5=\"{device.Hmd5}\"><Display>Intel NIC</Display><Version>2.0.0.0</Version>" +
                "<MD5>zz</MD5><MD5FIS>f00d</MD5FIS><BF>R</BF><I_O>5</I_O><LF>0</LF></Hardware><Hardware></Hardware>");
        });
        var client = new HardwareScanClient(new HttpClient(handler), new HardwareScanOptions { BaseUrl = Base });

        var reply = await client.SubmitAsync([device], new MachineProfile { WindowsVersion = "10.0", RealWindowsArch = "x64" }, Identity());

        var body = handler.Seen.Single().Body;
        // The crc field is a 32-character value that also names the uploaded file,
        // hardware_<crc>.dat.
        var crc = Field(body, "crc");
        Assert.Equal(32, crc.Length);
        Assert.Contains($"filename=hardware_{crc}.dat", body);
        // PHP string lengths are counted out: HMD5 has 4 characters and the hash 32. Hid is sent
        // without its PCI\ bus prefix, which leaves 24 characters.
        Assert.Contains($"s:4:\"HMD5\";s:32:\"{device.Hmd5}\"", body);
        Assert.Contains("s:3:\"Hid\";s:24:\"VEN_8086&DEV_15B8&REV_01\"", body);
        // md5pass holds the MD5 hex of the identity's password, which the test expects to be
        // "secret".
        Assert.Equal(Md5(System.Text.Encoding.UTF8.GetBytes("secret")), Field(body, "md5pass"));
        Assert.False(reply.IsError);
        var match = Assert.Single(reply.Matches);
        // Display becomes DeviceDescription, MD5FIS (not MD5) becomes FileMd5, and I_O becomes
        // Reliability.InstallOk.
        Assert.Equal((device.Hmd5, "Intel NIC", "2.0.0.0", "f00d", true, 5), (match.Hmd5, match.DeviceDescription, match.Version, match.FileMd5, match.UpdateAvailable, match.Reliability.InstallOk));
        Assert.True(reply.User!.IsPro);
    }

    [Fact]
    public async Task HardwareScan_throws_on_a_server_error()
    {
        // A 500 makes SubmitAsync throw instead of returning an error reply.
        var client = new HardwareScanClient(new HttpClient(new StubHandler((_, _) => StubHandler.Text("", HttpStatusCode.InternalServerError))),
            new HardwareScanOptions { BaseUrl = Base });
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SubmitAsync([Device(@"PCI\VEN_1&DEV_2")], new MachineProfile(), Identity()));
    }

    [Fact]
    public async Task DriverDownload_decodes_the_descriptor_and_downloads_the_checked_file()
    {
        var file = "PK fake driver bytes"u8.ToArray();
        // File is the MD5 of the bytes the stub serves. Param is the value the download form must
        // send as drv, or get.php answers 400.
        var descriptor = $"<Name>Intel NIC</Name><Ver>2.0.0.0</Ver><File>{Md5(file)}</File><File_Size>{file.Length}</File_Size>" +
                         $"<MD5>pkg-77</MD5><Url>{Base}get.php</Url><Param>p-77</Param><CDN>N</CDN><CRCS>1</CRCS><C_0>abcd1234</C_0>";
        var handler = new StubHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/dwl/pro_real_download6.php" => StubHandler.Text($"<STATUS>FILE_OK</STATUS><CONTENT>{EncodeDescriptor(descriptor)}</CONTENT>"),
            "/get.php" when body!.Contains("drv=p-77") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(file) },
            _ => new HttpResponseMessage(HttpStatusCode.BadRequest),
        });
        var client = new DriverDownloadClient(new HttpClient(handler), new HardwareScanOptions { BaseUrl = Base });
        var device = Device(@"PCI\VEN_8086&DEV_15B8");
        var match = new DriverMatch { Hmd5 = device.Hmd5, FileMd5 = "feed", ServerMid = "m1" };
        using var dir = new TempDir();

        var request = await client.RequestAsync(match, device, Identity());
        Assert.Equal(DownloadStatus.Ok, request.Status);
        Assert.Equal(("pkg-77", file.Length, "abcd1234"), (request.Package!.PackageId, (int)request.Package.FileSize, request.Package.FileCrcs.Single()));
        // The descriptor request sends the match's FileMd5 as md5 and the device hash as hmd5.
        Assert.Equal(("feed", device.Hmd5), (Field(handler.Seen[0].Body, "md5"), Field(handler.Seen[0].Body, "hmd5")));

        Assert.True(await client.DownloadAsync(request.Package, dir.File("nic.zip"), Identity()));
        Assert.Equal(file, File.ReadAllBytes(dir.File("nic.zip")));

        // The same package whose stated MD5 the bytes do not match is set aside.
        Assert.False(await client.DownloadAsync(request.Package with { ContentMd5 = new string('0', 32) }, dir.File("bad.zip"), Identity()));
        // A download that fails the MD5 check is left under the destination name plus .rejected,
        // and nothing remains at the destination.
        Assert.True(File.Exists(dir.File("bad.zip.rejected")));
        Assert.False(File.Exists(dir.File("bad.zip")));
    }

    /// <summary>
    /// NOT_PRO and ERROR_NOT_PRO map to different statuses, and the latter passes CONTENT through
    /// as the message. A FILE_OK whose content does not decode, or text with no STATUS, is Unknown.
    /// A 502 is NetworkError rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("<STATUS>NOT_PRO</STATUS>", DownloadStatus.NotPro, null)]
    [InlineData("<STATUS>ERROR_NOT_PRO</STATUS><CONTENT>3 a day</CONTENT>", DownloadStatus.LimitReached, "3 a day")]
    [InlineData("<STATUS>FILE_OK</STATUS><CONTENT>not a descriptor</CONTENT>", DownloadStatus.Unknown, null)]
    [InlineData("garbage", DownloadStatus.Unknown, null)]
    [InlineData(null, DownloadStatus.NetworkError, null)]
    public async Task DriverDownload_answers_refusals_and_failures_with_their_own_status(string? reply, DownloadStatus status, string? message)
    {
        var handler = new StubHandler((_, _) => reply is null ? new HttpResponseMessage(HttpStatusCode.BadGateway) : StubHandler.Text(reply));
        var client = new DriverDownloadClient(new HttpClient(handler), new HardwareScanOptions { BaseUrl = Base });

        var request = await client.RequestAsync(new DriverMatch { Hmd5 = "h" }, Device(@"PCI\VEN_1&DEV_2"), Identity());

        Assert.Equal(status, request.Status);
        if (message is not null) Assert.Equal(message, request.Message);
    }

    /// <summary>
    /// A user record needs a nonzero IDU tag. DATA-NOW is in Unix seconds: 1765670400 is 20436 days
    /// after 1970-01-01, which is 2025-12-14.
    /// </summary>
    [Theory]
    [InlineData("<IDU>41</IDU><USER_REG>ann</USER_REG><IS_PRO>Y</IS_PRO><PRO-END>2027-03-01</PRO-END><DATA-NOW>1765670400</DATA-NOW>", SignInResult.Ok)]
    [InlineData("<IDU>0</IDU>", SignInResult.Rejected)]
    [InlineData("<IDU_X>41</IDU_X>", SignInResult.Rejected)]
    public async Task Account_verify_reads_the_user_record(string reply, SignInResult result)
    {
        var handler = new StubHandler((request, body) =>
        {
            Assert.Equal("/is-pro-v3.php", request.RequestUri!.AbsolutePath);
            Assert.Equal("user@example.test", Field(body, "email"));
            return StubHandler.Text(reply);
        });

        var outcome = await new AccountClient(new HttpClient(handler), new HardwareScanOptions { BaseUrl = Base }).VerifyAsync(Identity());

        Assert.Equal(result, outcome.Result);
        if (result == SignInResult.Ok)
            Assert.Equal((41L, "ann", true, new DateTime(2027, 3, 1), new DateTime(2025, 12, 14)),
                (outcome.User!.UserId, outcome.User.UserName, outcome.User.IsPro, outcome.User.ProEnd, outcome.User.ServerTimeUtc));
    }
}
