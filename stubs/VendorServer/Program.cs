// Stand-in for the maker's servers: the endpoint map for every call the clients in BellaLor.Protocol, BellaLor.Core and BellaLor.Updater make, answered from data/.
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;
using VendorServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataFolder = typeof(Catalogue).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "DataFolder").Value!;
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
var catalogue = Catalogue.Load(dataFolder, json);
var records = new Records(Path.Combine(dataFolder, "records"));
var release = DataFile("release.json");
var offers = DataFile("offers.json");
var accounts = DataFile("accounts.json")["accounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
var releasePath = Path.Combine(dataFolder, "release", Text(release, "fileName"));
var releaseVersion = Version.Parse(Text(release, "version"));
const long MaxUploadBytes = 200L * 1024 * 1024;
// The manifest must describe the file it offers: a stale sha256 or size would have every updater discard the download.
if (Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(releasePath))) != Text(release, "sha256").ToLowerInvariant()
    || new FileInfo(releasePath).Length != Number(release, "sizeBytes"))
{
    throw new InvalidDataException($"release.json does not describe {releasePath}");
}

// ---- V1 JSON API: matching and packages ---------------------------------------------------

app.MapPost("api/v1/match", async (HttpRequest request) =>
{
    var clock = System.Diagnostics.Stopwatch.StartNew();
    if (await BodyAsync(request) is not { } body || body["hwids"] is not JsonArray hwids) return Bad("hwids missing");
    var reliability = Reliability();
    var devices = new JsonArray();
    foreach (var hwid in hwids.OfType<JsonObject>())
    {
        var candidates = catalogue.Match(Strings(hwid, "hardwareIds"), Strings(hwid, "compatibleIds"), Text(body, "osArch"));
        devices.Add(new JsonObject
        {
            ["key"] = Text(hwid, "hmd5"),
            ["candidates"] = new JsonArray(candidates.Select(c =>
            {
                var (ok, failed, attempts) = reliability.GetValueOrDefault(c.Package.PackageId);
                return (JsonNode)new JsonObject
                {
                    ["packageId"] = c.Package.PackageId,
                    ["version"] = c.Package.Version,
                    ["driverDate"] = Iso(c.Package.Date),
                    ["isSigned"] = c.Package.Signed,
                    ["viaCompatibleId"] = c.ViaCompatibleId,
                    ["rank"] = c.Rank,
                    // More parts (VEN, DEV, SUBSYS, REV) name the device more narrowly.
                    ["specificityTier"] = c.MatchedId.Split('&').Length,
                    ["completeness"] = c.Package.Completeness,
                    ["provider"] = c.Package.Provider,
                    ["reliability"] = new JsonObject { ["ok"] = ok, ["failed"] = failed, ["attempts"] = attempts },
                };
            }).ToArray()),
        });
    }
    return Results.Json(new JsonObject { ["devices"] = devices, ["elapsedMs"] = clock.Elapsed.TotalMilliseconds });
});

var keyed = app.MapGroup("").AddEndpointFilter(async (context, next) =>
    string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers["X-DMX-Key"])
        ? Results.Json(new { error = "X-DMX-Key missing" }, statusCode: 401)
        : await next(context));

keyed.MapGet("api/v1/package/{id}", (string id) =>
    long.TryParse(id, out var packageId) && catalogue.Find(packageId) is { } package
        ? Results.File(package.Path, "application/zip", Path.GetFileName(package.Path),
            entityTag: new EntityTagHeaderValue($"\"{package.Sha256}\""), enableRangeProcessing: true)
        : Results.NotFound(new { error = $"no package {id}" }));

// ---- V1 JSON API: reports -----------------------------------------------------------------

app.MapPost("api/v1/install-outcome", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (catalogue.Find(Number(body, "packageId")) is null) return Results.NotFound(new { error = "unknown packageId" });
    if (Text(body, "hwid").Trim().Length == 0) return Bad("hwid missing");
    // InstallResult: Installed .. NotAttempted.
    if (Int(body, "result") is not (>= 0 and <= 5)) return Bad("result is not an install result");
    records.Append("install-outcome", body);
    return Results.Json(new { recorded = true });
});

app.MapPost("api/v1/driver-revert", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (catalogue.Find(Number(body, "packageId")) is null) return Results.NotFound(new { error = "unknown packageId" });
    if (Text(body, "hmd5").Trim().Length == 0) return Bad("hmd5 missing");
    // RevertResult: WentBack .. DeviceMovedOn.
    if (Int(body, "result") is not (>= 0 and <= 3)) return Bad("result is not a revert result");
    records.Append("driver-revert", body);
    return Results.Json(new { recorded = true });
});

app.MapPost("api/v1/scan", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "computer_id").Length == 0) return Bad("computer_id missing");
    if (Number(body, "devices_scanned") <= 0) return Bad("devices_scanned must be positive");
    records.Append("scan", body);
    return Results.Json(new { recorded = true });
});

keyed.MapPost("api/v1/install-failure", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    // Every field is best-effort, but a report must say which device or package it is about.
    if (Text(body, "hwid").Length == 0 && Number(body, "packageId") <= 0) return Bad("neither hwid nor packageId");
    if (Number(body, "packageId") > 0 && catalogue.Find(Number(body, "packageId")) is null) return Results.NotFound(new { error = "unknown packageId" });
    records.Append("install-failure", body);
    return Results.Json(new { recorded = true });
});

app.MapPost("api/v1/machine/link", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    string oldId = Text(body, "oldId"), newId = Text(body, "newId");
    if (oldId.Length < 8 || newId.Length < 8) return Bad("ids must have at least 8 characters");
    if (oldId == newId) return Bad("oldId and newId are the same");
    records.Append("machine-link", body);
    return Results.Json(new { linked = true });
});

// ---- Version: the release, its download, outcome and crash ---------------------------------

keyed.MapPost("api/v1/version", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (!Version.TryParse(Text(body, "version"), out var asking)) return Bad("version missing or not a version");
    var update = asking < releaseVersion
        ? new JsonObject
        {
            ["version"] = Text(release, "version"),
            ["fileName"] = Text(release, "fileName"),
            ["sha256"] = Text(release, "sha256"),
            ["sizeBytes"] = Number(release, "sizeBytes"),
            ["notes"] = Text(release, "notes"),
            ["aheadOfTheRamp"] = release["aheadOfTheRamp"]?.GetValue<bool>() ?? false,
            ["kind"] = Text(release, "kind"),
        }
        : null;
    return Results.Json(new JsonObject { ["update"] = update, ["affiliate"] = body["affiliate"]?.DeepClone() });
});

keyed.MapGet("api/v1/version/download/{fileName}", (string fileName) =>
    fileName.Equals(Text(release, "fileName"), StringComparison.OrdinalIgnoreCase)
        ? Results.File(releasePath, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound(new { error = $"no release file {fileName}" }));

keyed.MapPost("api/v1/version/outcome", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "outcome").Length == 0 || Text(body, "computerId").Length == 0 || Text(body, "toVersion").Length == 0)
        return Bad("outcome, computerId and toVersion are required");
    records.Append("version-outcome", body);
    return Results.Json(new { recorded = true });
});

keyed.MapPost("api/v1/crash", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "machineId").Length == 0 || Text(body, "text").Length == 0) return Bad("machineId and text are required");
    records.Append("crash", body);
    return Results.Json(new { recorded = true });
});

// ---- Offers (billing answers unpaid: nothing on file, offers from data) --------------------

keyed.MapPost("api/v1/offer", async (HttpRequest request) =>
    await BodyAsync(request) is { } body && Text(body, "placement") is { Length: > 0 } placement
        ? Results.Json(new JsonObject { ["offer"] = OffersFor(placement).FirstOrDefault() })
        : Bad("placement missing"));

keyed.MapPost("api/v1/offer/ladder", async (HttpRequest request) =>
    await BodyAsync(request) is { } body && Text(body, "placement") is { Length: > 0 } placement
        ? Results.Json(new JsonObject { ["offers"] = new JsonArray(OffersFor(placement).ToArray()) })
        : Bad("placement missing"));

keyed.MapPost("api/v1/offer/licence-window", async (HttpRequest request) =>
    await BodyAsync(request) is { } body && Text(body, "computer_id").Length > 0
        ? Results.Json(new JsonObject
        {
            ["state"] = "none", ["expiresUtc"] = null, ["autoRenews"] = false,
            ["heldTerm"] = null, ["heldPrice"] = null, ["heldCurrency"] = null,
            ["rungs"] = offers["rungs"]!.DeepClone(),
        })
        : Bad("computer_id missing"));

keyed.MapPost("api/v1/offer/shown", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "computer_id").Length == 0) return Bad("computer_id missing");
    if (OfferOfVariant(Number(body, "variant_id")) is null) return Results.NotFound(new { error = "unknown variant_id" });
    return Results.Json(new { impressionId = records.Append("offer-shown", body) });
});

keyed.MapPost("api/v1/offer/event", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "event").Length == 0) return Bad("event missing");
    // The impression id is the line of the shown record.
    var shown = records.Read("offer-shown");
    var impression = Number(body, "impression_id");
    if (impression < 1 || impression > shown.Count) return Results.NotFound(new { error = "unknown impression_id" });
    records.Append("offer-event", body);
    var offer = OfferOfVariant(Number(shown[(int)impression - 1], "variant_id"));
    return Results.Json(new
    {
        recorded = true,
        checkoutUrl = offer is not null && Text(body, "event").StartsWith("click", StringComparison.OrdinalIgnoreCase) ? Text(offer, "checkoutUrl") : null,
    });
});

keyed.MapPost("api/v1/offer/preview", async (HttpRequest request) =>
    await BodyAsync(request) is null
        ? Bad("body is not a JSON object")
        : Results.Json(new JsonObject { ["offers"] = new JsonArray(offers["offers"]!.AsArray().Select(o => Shown(o!.AsObject())).ToArray()) }));

keyed.MapPost("api/v1/test/next", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    var computerId = Text(body, "computer_id");
    if (computerId.Length == 0) return Bad("computer_id missing");
    // Each computer walks the steps in order, one per ask.
    var given = records.Read("test-steps").Where(r => Text(r, "computer_id") == computerId).Select(r => Text(r, "step")).ToHashSet();
    var next = offers["testSteps"]!.AsArray().Select(s => s!.AsObject()).FirstOrDefault(s => !given.Contains(Text(s, "step")));
    if (next is null) return Results.Json(new JsonObject { ["step"] = null, ["offer"] = null });
    records.Append("test-steps", new JsonObject { ["computer_id"] = computerId, ["step"] = Text(next, "step") });
    var offer = offers["offers"]!.AsArray().Select(o => o!.AsObject()).First(o => Number(o, "offerId") == Number(next, "offerId"));
    return Results.Json(new JsonObject { ["step"] = Text(next, "step"), ["offer"] = Shown(offer) });
});

// ---- Member offers --------------------------------------------------------------------------

keyed.MapPost("api/v1/member-offers/app", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body || Text(body, "computerId").Length == 0) return Bad("computerId missing");
    var list = new JsonArray();
    foreach (var offer in offers["memberOffers"]!.AsArray().Select(o => o!.AsObject()))
    {
        var shown = (JsonObject)offer.DeepClone();
        shown.Remove("checkoutUrl");
        shown["logo"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dataFolder, Text(offer, "logo"))));
        shown["screenshots"] = new JsonArray(offer["screenshots"]!.AsArray()
            .Select(id => (JsonNode)new JsonObject { ["id"] = id!.GetValue<int>(), ["bytes"] = new FileInfo(ShotPath(id.GetValue<int>())).Length })
            .ToArray());
        list.Add(shown);
    }
    return Results.Json(new JsonObject { ["offers"] = list });
});

keyed.MapPost("api/v1/member-offers/app/event", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    var evt = Text(body, "evt");
    if (evt is not ("opened" or "shown" or "website" or "clicked")) return Bad("evt must be opened, shown, website or clicked");
    if (Text(body, "computerId").Length == 0) return Bad("computerId missing");
    var offer = offers["memberOffers"]!.AsArray().Select(o => o!.AsObject()).FirstOrDefault(o => Number(o, "memberOfferId") == Number(body, "memberOfferId"));
    // "opened" is about the window, not one offer, and comes with id 0.
    if (offer is null && evt != "opened") return Results.NotFound(new { error = "unknown memberOfferId" });
    records.Append("member-offer-event", body);
    return Results.Json(new { recorded = true, checkoutUrl = evt == "clicked" ? Text(offer!, "checkoutUrl") : null });
});

keyed.MapGet("api/v1/member-offers/screenshot/{id:int}", (int id) =>
    offers["memberOffers"]!.AsArray().Any(o => o!["screenshots"]!.AsArray().Any(s => s!.GetValue<int>() == id))
        ? Results.File(ShotPath(id), "image/png")
        : Results.NotFound(new { error = $"no screenshot {id}" }));

// ---- Legacy form endpoints (tagged text) ----------------------------------------------------

app.MapPost("is-pro-v3.php", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Bad("not a form");
    var form = await request.ReadFormAsync();
    return Tagged(UserTags(Account(form)));
});

app.MapPost("hardware-new.php", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Bad("not a form");
    var form = await request.ReadFormAsync();
    if (form.Files.GetFile("hardware") is not { } file) return Bad("hardware file part missing");
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    // crc is the MD5 of exactly the bytes sent.
    if (!Convert.ToHexStringLower(MD5.HashData(bytes)).Equals(form["crc"].ToString(), StringComparison.OrdinalIgnoreCase))
        return Bad("crc does not match the hardware part");
    Dictionary<string, object?> root;
    try
    {
        root = PhpReader.Read(bytes) as Dictionary<string, object?> ?? throw new FormatException("the payload is not an array");
    }
    catch (Exception ex) when (ex is FormatException or OverflowException)
    {
        return Bad("hardware part is not PHP serialize() data: " + ex.Message);
    }
    if (root.GetValueOrDefault("Devices") is not Dictionary<string, object?> devices) return Bad("payload has no Devices");

    var arch = root.GetValueOrDefault("RealWindowsArch") as string;
    var reliability = Reliability();
    var reply = new StringBuilder(Tag("HardwareError", 0));
    foreach (var device in devices.Values.OfType<Dictionary<string, object?>>())
    {
        var best = catalogue.Match(Ids(device, "Hardware"), Ids(device, "Compatibilities"), arch).FirstOrDefault();
        if (best is null) continue;
        var p = best.Package;
        var (ok, failed, _) = reliability.GetValueOrDefault(p.PackageId);
        // A device without a driver (problem 28) takes any; otherwise only a newer version is an update.
        var newer = Field(device, "Problem") == "28"
            || !Version.TryParse(Field(device, "DriverVer"), out var has)
            || (Version.TryParse(p.Version, out var offered) && offered > has);
        reply.Append("<Hardware>")
            .Append(Tag("hmd5", Field(device, "HMD5")))
            .Append(Tag("Display", p.Description))
            .Append(Tag("MFG", p.Provider))
            .Append(Tag("ClassDev", p.ClassName))
            .Append(Tag("VID", Field(device, "VID")))
            .Append(Tag("PID", Field(device, "PID")))
            .Append(Tag("Version", p.Version))
            .Append(Tag("DriverDate", Iso(p.Date)))
            .Append(Tag("MD5FIS", p.Md5))
            .Append(Tag("SIGN", p.Signed ? "Y" : "N"))
            .Append(Tag("LF", best.ViaCompatibleId ? best.Rank + 5000 : best.Rank))
            .Append(Tag("mid", p.PackageId))
            .Append(Tag("con", Field(device, "Con")))
            .Append(Tag("BF", newer ? "R" : ""))
            .Append(Tag("I_O", ok))
            .Append(Tag("I_B", failed))
            .Append("</Hardware>");
    }
    if (Account(form) is { } account) reply.Append(UserTags(account));
    return Tagged(reply.ToString());
});

app.MapPost("dwl/pro_real_download6.php", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Bad("not a form");
    var form = await request.ReadFormAsync();
    if (form["hmd5"].ToString().Length == 0 || form["hid0"].ToString().Length == 0 || form["mid"].ToString().Length == 0)
        return Tagged(Tag("STATUS", "ERROR_PARAM") + Tag("CONTENT", "hmd5, hid0 and mid are required."));
    if (!long.TryParse(form["mid"], out var packageId) || catalogue.Find(packageId) is null)
        return Tagged(Tag("STATUS", "FILE_ERROR_NOT_FOUND") + Tag("CONTENT", $"No package {form["mid"]}."));
    // Downloads are for Pro accounts, and billing holds no payment for anyone.
    return Tagged(Tag("STATUS", "NOT_PRO") + Tag("CONTENT", "This download needs BellaLor Pro."));
});

// ---- Account: the licence server knows no code and billing holds no payment ---------------

// Sign-in checks the address and password against data/accounts.json; the token is kept in data/records, so the session call knows it.
app.MapPost("api/v1/account/signin", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body || Text(body, "computerId").Length == 0) return Refused(400, "computerId missing");
    var md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(Text(body, "password"))));
    if (AccountOf(Text(body, "email"), md5) is not { } account) return Refused(401, "That e-mail address and password don't match an account.");
    var session = new JsonObject
    {
        ["email"] = Text(account, "email"), ["computerId"] = Text(body, "computerId"),
        ["token"] = "t-" + Guid.NewGuid().ToString("N"), ["tokenExpiresUtc"] = DateTime.UtcNow.AddDays(30).ToString("O"),
    };
    records.Append("account-signin", session);
    return Results.Json(SignedIn(session));
});

app.MapPost("api/v1/account/session", (HttpRequest request) =>
    SessionOf(request) is { } session ? Results.Json(SignedIn(session)) : Refused(401, "Sign in again."));

app.MapPost("api/v1/account/code/inspect", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "code").Trim().Length == 0 || Text(body, "computerId").Length == 0) return Bad("code and computerId are required");
    return Results.Json(new { state = "unknown", problem = "This code is not one we issued." });
});

app.MapPost("api/v1/account/code/redeem", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Refused(400, "body is not a JSON object");
    if (Text(body, "code").Trim().Length == 0 || Text(body, "computerId").Length == 0) return Refused(400, "code and computerId are required");
    return Refused(404, "This code is not one we issued.");
});

app.MapPost("api/v1/account/licence", async (HttpRequest request) =>
    await BodyAsync(request) is { } body && Text(body, "computerId").Length > 0
        ? Refused(404, "There is no licence for this computer.")
        : Refused(400, "computerId missing"));

app.MapPost("api/v1/account/seats", async (HttpRequest request) =>
{
    if (SessionOf(request) is null) return Refused(401, "Sign in again.");
    if (await BodyAsync(request) is not { } body || Text(body, "machineId").Length == 0) return Refused(400, "machineId missing");
    // No account holds a licence, so none has a seat.
    return Results.Json(new { seats = Array.Empty<object>() });
});

app.MapPost("api/v1/account/seats/rename", async (HttpRequest request) =>
{
    if (SessionOf(request) is null) return Refused(401, "Sign in again.");
    if (await BodyAsync(request) is not { } body || Number(body, "seatId") <= 0 || Text(body, "name").Trim().Length == 0)
        return Refused(400, "seatId and name are required");
    return Refused(404, $"PC {Number(body, "seatId")} is not on this account.");
});

app.MapPost("api/v1/account/seats/release", async (HttpRequest request) =>
{
    if (SessionOf(request) is null) return Refused(401, "Sign in again.");
    // machineId carries the seat line, computerId the calling PC.
    if (await BodyAsync(request) is not { } body || Number(body, "machineId") <= 0 || Text(body, "computerId").Length == 0)
        return Refused(400, "machineId (the seat) and computerId are required");
    return Refused(404, $"PC {Number(body, "machineId")} is not on this account.");
});

// ---- Driver uploads -------------------------------------------------------------------------

app.MapPost("api/v1/upload/ask", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "computerId").Length == 0 || Text(body, "infName").Length == 0 || Text(body, "hwid").Length == 0)
        return Bad("computerId, infName and hwid are required");
    var dryRun = body["dryRun"] is JsonValue d && d.TryGetValue<bool>(out var isDry) && isDry;
    var identity = Text(body, "identityKey");
    if (!dryRun && (identity.Length != 32 || !identity.All(Uri.IsHexDigit))) return Bad("identityKey must be 32 hex characters");
    if (Number(body, "sizeBytes") <= 0) return Bad("sizeBytes must be positive");

    // Known: an upload of the same archive (or, on the dry run, of the same INF, version and device) is stored already.
    var asks = records.Read("upload-ask");
    var known = records.Read("upload-send").Select(s => asks[(int)Number(s, "intakeId") - 1]).FirstOrDefault(a =>
        dryRun
            ? Text(a, "infName").Equals(Text(body, "infName"), StringComparison.OrdinalIgnoreCase)
              && Text(a, "driverVersion") == Text(body, "driverVersion")
              && Catalogue.Canon(Text(a, "hwid")) == Catalogue.Canon(Text(body, "hwid"))
            : Text(a, "identityKey").Equals(identity, StringComparison.OrdinalIgnoreCase));
    if (known is not null)
        return Results.Json(new { accepted = false, undecided = false, verdict = "known", reason = "this driver is stored already", intakeId = (long?)null });
    if (Number(body, "sizeBytes") > MaxUploadBytes)
        return Results.Json(new { accepted = false, undecided = false, verdict = "too-big", reason = $"over {MaxUploadBytes / 1024 / 1024} MB", intakeId = (long?)null });

    var line = records.Append("upload-ask", body);
    // Only the real ask files an intake; the dry run just learns it is wanted.
    return Results.Json(new { accepted = true, undecided = false, verdict = "wanted", reason = "", intakeId = dryRun ? null : (long?)line });
});

app.MapPost("api/v1/upload/send", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Bad("not a form");
    var form = await request.ReadFormAsync();
    if (form.Files.GetFile("file") is not { } file) return Bad("file part missing");
    var asks = records.Read("upload-ask");
    if (!long.TryParse(form["intakeId"], out var intakeId) || intakeId < 1 || intakeId > asks.Count
        || asks[(int)intakeId - 1]["dryRun"]?.GetValue<bool>() == true)
        return Results.NotFound(new { stored = false, bytes = 0, reason = $"no intake {form["intakeId"]}" });
    if (records.Read("upload-send").Any(s => Number(s, "intakeId") == intakeId))
        return Results.Json(new { stored = false, bytes = 0, reason = $"intake {intakeId} is stored already" });

    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    if (!Convert.ToHexStringLower(MD5.HashData(bytes)).Equals(form["md5"].ToString(), StringComparison.OrdinalIgnoreCase))
        return Results.Json(new { stored = false, bytes = 0, reason = "the bytes do not match md5" });

    var uploads = Path.Combine(records.Folder, "uploads");
    Directory.CreateDirectory(uploads);
    var stored = Path.Combine(uploads, $"{intakeId}-{Path.GetFileName(file.FileName)}");
    await File.WriteAllBytesAsync(stored, bytes);
    records.Append("upload-send", new JsonObject
    {
        ["intakeId"] = intakeId, ["md5"] = form["md5"].ToString(), ["bytes"] = bytes.Length, ["file"] = Path.GetFileName(stored),
    });
    return Results.Json(new { stored = true, bytes = bytes.Length, reason = "" });
});

// ---- Support --------------------------------------------------------------------------------

app.MapPost("api/v1/support/send", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body) return Bad("body is not a JSON object");
    if (Text(body, "category") is not ("Question" or "DriverReport" or "Problem" or "Sales" or "PrivacyRequest"))
        return Bad("category is not one of Question, DriverReport, Problem, Sales, PrivacyRequest");
    if (Text(body, "body").Trim().Length == 0) return Bad("body (the message) is empty");
    if (Text(body, "email") is { Length: > 0 } email && !email.Contains('@')) return Bad("email is not an address");
    foreach (var attached in (body["files"] as JsonArray ?? []).OfType<JsonObject>())
    {
        try
        {
            Convert.FromBase64String(Text(attached, "bytes"));
        }
        catch (FormatException)
        {
            return Bad($"file {Text(attached, "name")} is not base64");
        }
    }
    // The session ties this process's later calls to its threads; one that came with the request is kept.
    var session = request.Headers["X-Support-Session"].ToString() is { Length: > 0 } held ? held : "s-" + Guid.NewGuid().ToString("N")[..12];
    body["session"] = session;
    var line = records.Append("support-send", body);
    return Results.Json(new { threadId = ThreadId(line), session });
});

app.MapPost("api/v1/support/threads", async (HttpRequest request) =>
{
    if (await BodyAsync(request) is not { } body || body["ids"] is not JsonArray ids) return Bad("ids missing");
    var sent = records.Read("support-send");
    var threads = new JsonArray();
    foreach (var id in ids.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : ""))
    {
        // A thread id is the line its message was recorded on; one the server does not have is left out.
        var line = Enumerable.Range(1, sent.Count).FirstOrDefault(n => ThreadId(n) == id);
        if (line == 0) continue;
        var thread = sent[line - 1];
        threads.Add(new JsonObject
        {
            ["id"] = id,
            ["subject"] = Text(thread, "subject"),
            ["state"] = "AwaitingUs",
            ["updatedUtc"] = Text(thread, "receivedUtc"),
            ["messages"] = new JsonArray(Text(thread, "body")),
        });
    }
    return Results.Json(new JsonObject { ["threads"] = threads });
});

app.Run();

// ---- Helpers ------------------------------------------------------------------------------------

JsonObject DataFile(string name) =>
    JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, name)), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();

static async Task<JsonObject?> BodyAsync(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static IResult Bad(string why) => Results.BadRequest(new { error = why });

// The account calls' refusal: the status and {"problem": text to show}.
static IResult Refused(int status, string problem) => Results.Json(new { problem }, statusCode: status);

static string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal) && value.Length > 7
        ? value[7..]
        : null;

static string ThreadId(int line) => $"T-{1000 + line}";

static string Text(JsonObject o, string name) =>
    o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

static long Number(JsonObject o, string name) =>
    o[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

static long? Int(JsonObject o, string name) =>
    o[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

static List<string> Strings(JsonObject o, string name) =>
    o[name] is JsonArray a ? a.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : "").ToList() : [];

static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

static string Tag(string name, object value) => $"<{name}>{Convert.ToString(value, CultureInfo.InvariantCulture)}</{name}>";

static IResult Tagged(string body) => Results.Text(body, "text/html", Encoding.UTF8);

static string Field(Dictionary<string, object?> device, string name) =>
    Convert.ToString(device.GetValueOrDefault(name), CultureInfo.InvariantCulture) ?? "";

// The payload splits each ID into Con and Hid (HardwarePayloadBuilder.BuildIdList).
static List<string> Ids(Dictionary<string, object?> device, string name) =>
    device.GetValueOrDefault(name) is Dictionary<string, object?> list
        ? list.Values.OfType<Dictionary<string, object?>>().Select(i => Catalogue.Join(Field(i, "Con"), Field(i, "Hid"))).ToList()
        : [];

// Install outcomes as reported: Installed counts as ok; Failed, RolledBack and InstalledButFaulty as failed.
Dictionary<long, (int Ok, int Failed, int Attempts)> Reliability() =>
    records.Read("install-outcome")
        .GroupBy(r => Number(r, "packageId"))
        .ToDictionary(g => g.Key, g => (
            g.Count(r => Number(r, "result") == 0),
            g.Count(r => Number(r, "result") is 1 or 2 or 3),
            g.Count()));

JsonObject? Account(IFormCollection form) => AccountOf(form["email"].ToString(), form["md5pass"].ToString());

JsonObject? SessionOf(HttpRequest request) =>
    records.Read("account-signin").FirstOrDefault(s => Text(s, "token") == Bearer(request)
        && DateTime.Parse(Text(s, "tokenExpiresUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) > DateTime.UtcNow);

JsonObject? AccountOf(string email, string passwordMd5) =>
    accounts.FirstOrDefault(a =>
        Text(a, "email").Equals(email, StringComparison.OrdinalIgnoreCase)
        && Text(a, "passwordMd5").Equals(passwordMd5, StringComparison.OrdinalIgnoreCase));

// A signed-in account as the client reads it (AccountEntitlement): free, since billing holds no payment.
static JsonObject SignedIn(JsonObject session) => new()
{
    ["email"] = Text(session, "email"), ["isPro"] = false, ["proUntil"] = null, ["proForever"] = false, ["maxPcs"] = 0,
    ["token"] = Text(session, "token"), ["tokenExpiresUtc"] = Text(session, "tokenExpiresUtc"),
};

// An unknown account answers IDU 0, which the client reads as refused; no account is Pro.
string UserTags(JsonObject? account) =>
    Tag("IDU", account is null ? 0 : Number(account, "userId"))
    + (account is null ? "" : Tag("USER_REG", Text(account, "name")) + Tag("IS_PRO", "N") + Tag("RNEW", "N"))
    + Tag("DATA-NOW", DateTimeOffset.UtcNow.ToUnixTimeSeconds());

JsonObject? OfferOfVariant(long variantId) =>
    offers["offers"]!.AsArray().Select(o => o!.AsObject()).FirstOrDefault(o => Number(o, "variantId") == variantId);

IEnumerable<JsonNode> OffersFor(string placement) =>
    offers["offers"]!.AsArray().Select(o => o!.AsObject())
        .Where(o => o["placements"]!.AsArray().Any(p => p!.GetValue<string>() == placement))
        .Select(Shown);

// An offer as the client reads it (OfferToShow), without the placements it is filed under.
static JsonNode Shown(JsonObject offer)
{
    var copy = (JsonObject)offer.DeepClone();
    copy.Remove("placements");
    return copy;
}

string ShotPath(int id) => Path.Combine(dataFolder, "images", $"shot-{id}.png");
