using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BellaLor.Protocol;

/// <summary>
/// Account and build metadata that ride along with every scan submission.
/// </summary>
public sealed class ClientIdentity
{
    /// <summary>Stable per-machine identifier.</summary>
    public required string ComputerId { get; init; }

    /// <summary>First-run install serial.</summary>
    public required string FirstSerial { get; init; }

    /// <summary>HCID.</summary>
    public required string Hcid { get; init; }

    /// <summary>BELLALOR account e-mail; empty when unknown.</summary>
    public string? Email { get; init; }

    /// <summary>Account password; ignored when <see cref="PasswordMd5"/> is supplied.</summary>
    public string? Password { get; init; }

    /// <summary>MD5 of the account password when the caller has already hashed it.</summary>
    public string? PasswordMd5 { get; init; }

    /// <summary>Client version string.</summary>
    public required string Version { get; init; }

    /// <summary>Affiliate source (<c>src</c>), blank when unknown.</summary>
    public string Affiliate { get; init; } = "";

    /// <summary><c>lic</c> — license reference, blank when unknown.</summary>
    public string LicenseRef { get; init; } = "";

    /// <summary><c>winfv</c> — Windows full version literal, blank when unknown.</summary>
    public string WindowsFullVersion { get; init; } = "";

    /// <summary>Country (<c>ptara</c>), blank when unknown.</summary>
    public string Country { get; init; } = "";

    /// <summary>Free account e-mail (<c>femail</c>).</summary>
    public string FreeEmail { get; init; } = "";

    /// <summary>Install language (<c>dmx_lang</c>).</summary>
    public string Language { get; init; } = "";

    /// <summary><c>dx_s</c> — executable signature status; <c>FFFFFFFF</c> by default.</summary>
    public string ExeSignatureStatus { get; init; } = "FFFFFFFF";

    /// <summary><c>dx_5</c> — MD5 of the client executable.</summary>
    public string ExeMd5 { get; init; } = "";

    /// <summary>Windows build literal.</summary>
    public string BuildVersion { get; init; } = "";

    /// <summary><c>true</c> for the Pro edition (the <c>pro</c> field).</summary>
    public bool IsPro { get; init; }

    /// <summary>Size of the client executable, in bytes.</summary>
    public long ExeSize { get; init; }

    /// <summary>Launch parameters (<c>exeparam</c>).</summary>
    public string ExeParams { get; init; } = "";

    /// <summary>
    /// A non-empty PasswordMd5 is used exactly as given. Otherwise the UTF-8 password is hashed
    /// into lowercase hex, and a null password is hashed as the empty string.
    /// </summary>
    internal string ResolvePasswordMd5() =>
        !string.IsNullOrEmpty(PasswordMd5)
            ? PasswordMd5!
            : Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Password ?? string.Empty)))
                .ToLowerInvariant();
}

/// <summary>Options for a hardware submission (<c>hardware-new.php</c> multipart form fields).</summary>
public sealed class HardwareScanOptions
{
    public string BaseUrl { get; set; } = "https://user.bellalor.com";

    /// <summary><c>days</c> — days since install.</summary>
    public int DaysSinceInstall { get; set; }

    /// <summary><c>cache</c>.</summary>
    public bool UseCache { get; set; } = true;

    /// <summary><c>wmi=Y</c> is sent when enabled.</summary>
    public bool IncludeWmi { get; set; } = true;

    /// <summary><c>autoscan=Y</c> on background scans.</summary>
    public bool IsAutoScan { get; set; }

    /// <summary>Cumulative number of hardware scans submitted (<c>hardwareclc</c>).</summary>
    public int HardwareScanCount { get; set; }

    /// <summary>Cumulative number of last scans submitted (<c>lastscanclc</c>).</summary>
    public int LastScanCount { get; set; }

    /// <summary>Cap applied to the submission.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>MIME type for the payload part; defaults to <c>application/bellalor</c>.</summary>
    public string UploadContentType { get; set; } = "application/bellalor";

    /// <summary>Operating-system bitness label.</summary>
    public string UploadArchitecture { get; set; } =
        Environment.Is64BitOperatingSystem ? "64" : "32";
}

/// <summary>
/// Submits hardware scans to <c>hardware-new.php</c>.
/// </summary>
public sealed class HardwareScanClient
{
    private readonly HttpClient _http;
    private readonly HardwareScanOptions _options;

    /// <param name="http">The <see cref="HttpClient"/> used for the submission.</param>
    /// <param name="options">Submission options; defaults used when null.</param>
    public HardwareScanClient(HttpClient http, HardwareScanOptions? options = null)
    {
        _http = http;
        _options = options ?? new HardwareScanOptions();
    }

    /// <summary>
    /// Builds and serializes the payload, computes the configuration hash, and POSTs to <c>hardware-new.php</c>.
    /// </summary>
    public async Task<HardwareScanResponse> SubmitAsync(
        IReadOnlyList<ScannedDevice> devices, MachineProfile machine, ClientIdentity identity,
        CancellationToken cancellationToken = default)
    {
        // This overload always uses Build without the WMI or EXTRA tables, so its WMI and EXTRA
        // sections are empty and no devices are filtered out.
        byte[] payload = PhpSerializer.Serialize(HardwarePayloadBuilder.Build(devices, machine));
        // The version passed to the hash is Version and BuildVersion joined by a dot. For example,
        // "9.1" and "20" give "9.1.20".
        string configurationHash = ConfigurationHash.Compute(devices, machine.WindowsVersion, machine.RealWindowsArch,
            identity.Version + "." + identity.BuildVersion);
        return await SubmitAsync(payload, identity, configurationHash, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a caller-supplied (already PHP-serialized) payload: the MD5 of those serialized bytes goes into the
    /// <c>crc</c> field, and the bytes are attached as the multipart file part.
    /// </summary>
    public async Task<HardwareScanResponse> SubmitAsync(byte[] serializedPayload, ClientIdentity identity,
        string? configurationHash = null, CancellationToken cancellationToken = default)
        => (await SubmitRawAsync(serializedPayload, identity, configurationHash, cancellationToken).ConfigureAwait(false)).Response;

    /// <summary>Submits and also returns the raw response body.</summary>
    public async Task<(string Raw, HardwareScanResponse Response)> SubmitRawAsync(
        byte[] serializedPayload, ClientIdentity identity, string? configurationHash = null,
        CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent();
        // The MD5 covers the exact bytes that are uploaded, so any change to the payload after
        // this line would make crc wrong.
        string payloadMd5 = Convert.ToHexString(MD5.HashData(serializedPayload)).ToLowerInvariant();
        // When no configuration hash is supplied, cmd5 falls back to the payload MD5 and then
        // matches crc.
        string configurationHashValue = string.IsNullOrEmpty(configurationHash) ? payloadMd5 : configurationHash!;

        // Fields are added in a fixed order, and the file part comes last.
        AddField(form, "days", _options.DaysSinceInstall.ToString(CultureInfo.InvariantCulture));
        AddField(form, "cmd5", configurationHashValue);
        AddField(form, "crc", payloadMd5);
        AddStandardParams(form, identity);
        if (_options.IsAutoScan)
            AddField(form, "autoscan", "Y");
        // The affiliate value is sent twice, once as src here and once as affiliate in
        // AddStandardParams.
        AddField(form, "src", identity.Affiliate);
        AddField(form, "hardwareclc", _options.HardwareScanCount.ToString(CultureInfo.InvariantCulture));
        AddField(form, "lastscanclc", _options.LastScanCount.ToString(CultureInfo.InvariantCulture));
        if (_options.IncludeWmi)
            AddField(form, "wmi", "Y");
        // Unlike autoscan and wmi, which are left out when off, cache is always sent as either Y
        // or N.
        AddField(form, "cache", _options.UseCache ? "Y" : "N");

        var payloadPart = new ByteArrayContent(serializedPayload);
        payloadPart.Headers.ContentType = new MediaTypeHeaderValue(_options.UploadContentType);
        // The upload file name includes the payload MD5. For example, it could be hardware_<32 hex
        // chars>.dat.
        form.Add(payloadPart, "hardware", "hardware_" + payloadMd5 + ".dat");

        // A linked source lets either the caller's token or the Timeout cancel the request. The
        // Timeout covers both the POST and the reading of the body.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(_options.Timeout);

        // Trimming any trailing slash prevents a double slash when BaseUrl ends in one.
        string url = _options.BaseUrl.TrimEnd('/') + "/hardware-new.php";
        using HttpResponseMessage response = await _http.PostAsync(url, form, cts.Token).ConfigureAwait(false);
        // A status outside the success range throws before the body is read or parsed.
        response.EnsureSuccessStatusCode();
        string raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        return (raw, HardwareScanResponse.Parse(raw));
    }

    private static void AddStandardParams(MultipartFormDataContent form, ClientIdentity id)
    {
        AddField(form, "computerid", id.ComputerId);
        AddField(form, "fser", id.FirstSerial);
        AddField(form, "email", id.Email ?? string.Empty);
        AddField(form, "md5pass", id.ResolvePasswordMd5());
        AddField(form, "hcid", id.Hcid);
        AddField(form, "dx_s", id.ExeSignatureStatus);
        AddField(form, "dx_5", id.ExeMd5);
        AddField(form, "bellalor_version", id.Version);
        AddField(form, "bellalor_build_version", id.BuildVersion);
        AddField(form, "exesize", id.ExeSize.ToString(CultureInfo.InvariantCulture));
        AddField(form, "pro", id.IsPro ? "Y" : "N");
        AddField(form, "affiliate", id.Affiliate);
        AddField(form, "lic", id.LicenseRef);
        AddField(form, "winfv", id.WindowsFullVersion);
        AddField(form, "ptara", id.Country);
        AddField(form, "femail", id.FreeEmail);
        AddField(form, "dmx_lang", id.Language);
        AddField(form, "exeparam", id.ExeParams);
    }

    /// <summary>
    /// A null value is sent as an empty UTF-8 string part, so the field is always present.
    /// </summary>
    private static void AddField(MultipartFormDataContent form, string name, string value) =>
        form.Add(new StringContent(value ?? string.Empty, System.Text.Encoding.UTF8), name);
}
