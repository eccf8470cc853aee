/*
 * Builds a multipart form from a ClientIdentity and posts it to is-pro-v3.php under the configured
 * base URL, then turns the reply into a SignInOutcome. Transport failures and timeouts become
 * NetworkError without any parsing. Otherwise the body is stored in LastBody and parsed by
 * UserStatus.TryParse, and a missing status or a user id below 1 counts as Rejected.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BellaLor.Protocol;

/// <summary>
/// Verifies a user's email + password against the BellaLor site
/// (<c>POST {BaseUrl}/is-pro-v3.php</c>).
/// <para>
/// The response is parsed by <see cref="UserStatus.TryParse"/>.
/// </para>
/// </summary>
public sealed class AccountClient
{
    private readonly HttpClient _http;
    private readonly HardwareScanOptions _options;

    public AccountClient(HttpClient http, HardwareScanOptions? options = null)
    {
        _http = http;
        // Without options, a default HardwareScanOptions supplies BaseUrl.
        _options = options ?? new HardwareScanOptions();
    }

    public async Task<SignInOutcome> VerifyAsync(ClientIdentity identity, CancellationToken cancellationToken = default)
    {
        // Each field goes out as a UTF-8 string part, and Add turns nulls into empty strings, so
        // every field name is present on every request.
        using var form = new MultipartFormDataContent();
        Add(form, "computerid", identity.ComputerId);
        Add(form, "fser", identity.FirstSerial);
        Add(form, "email", identity.Email ?? "");
        Add(form, "md5pass", identity.ResolvePasswordMd5());
        Add(form, "hcid", identity.Hcid);
        Add(form, "dx_s", identity.ExeSignatureStatus);
        Add(form, "dx_5", identity.ExeMd5);
        Add(form, "bellalor_version", identity.Version);
        Add(form, "bellalor_build_version", identity.BuildVersion);
        Add(form, "exesize", identity.ExeSize.ToString(CultureInfo.InvariantCulture));
        Add(form, "pro", identity.IsPro ? "Y" : "N");
        Add(form, "affiliate", identity.Affiliate);
        Add(form, "lic", identity.LicenseRef);
        Add(form, "winfv", identity.WindowsFullVersion);
        Add(form, "ptara", identity.Country);
        Add(form, "femail", identity.FreeEmail);
        Add(form, "dmx_lang", identity.Language);

        string body;

        try
        {
            using var response = await _http.PostAsync(
                _options.BaseUrl.TrimEnd('/') + "/is-pro-v3.php", form, cancellationToken).ConfigureAwait(false);
            // A non-success status code throws HttpRequestException, which the handler below
            // reports as NetworkError.
            response.EnsureSuccessStatusCode();
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return new SignInOutcome(SignInResult.NetworkError, null,
                "Could not reach the BellaLor server: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return new SignInOutcome(SignInResult.NetworkError, null,
                "The BellaLor server did not respond in time.");
        }

        // LastBody changes only when a body was read, so after a network error it still holds the
        // previous reply.
        LastBody = body;

        var status = UserStatus.TryParse(body);

        if (status is null || status.UserId < 1)
        {
            return new SignInOutcome(SignInResult.Rejected, status,
                "The server did not accept that email and password.");
        }

        var kind = status.IsPro ? "PRO" : "free";
        // The end date is shown only for Pro accounts that have a ProEnd, formatted as day,
        // abbreviated month and year.
        var until = status.IsPro && status.ProEnd is { } end
            ? $", valid until {end:d MMM yyyy}"
            : "";

        return new SignInOutcome(SignInResult.Ok, status,
            $"Signed in — {kind} account{until}.");
    }

    /// <summary>The raw response from the last call.</summary>
    public string LastBody { get; private set; } = "";

    private static void Add(MultipartFormDataContent form, string name, string value)
        => form.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), name);
}

/// <summary>
/// User is null for NetworkError, and for Rejected it is either null or a parsed status without a
/// valid user id.
/// </summary>
public sealed record SignInOutcome(SignInResult Result, UserStatus? User, string Message);
