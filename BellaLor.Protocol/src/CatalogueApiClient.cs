using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

/// <summary>
/// Client for the hosted V1 matching API. The client POSTs the device hardware IDs together with
/// the OS details and gets back the catalogue matches it should offer as updates.
///
/// The wire shape (camelCase, driverDate as yyyy-MM-dd or null) is the subset of the service's
/// <c>MatchResponse</c> this tool consumes; other fields are ignored.
/// Failures (network, non-2xx, unparseable body) return <c>null</c> so the caller can fall back.
/// </summary>
public sealed class CatalogueApiClient(HttpClient http, string? baseUrl = null)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, which is what lets the
    /// PascalCase DTOs below bind to the service's camelCase fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // The response is the small subset of the service's MatchResponse this tool consumes.
    private sealed record MatchResponseDto
    {
        public IReadOnlyList<DeviceMatchDto> Devices { get; init; } = [];
        public double ElapsedMs { get; init; }
    }

    private sealed record DeviceMatchDto
    {
        public string Key { get; init; } = "";
        public IReadOnlyList<DriverCandidateDto> Candidates { get; init; } = [];
    }

    private sealed record DriverCandidateDto
    {
        public long PackageId { get; init; }
        public string Version { get; init; } = "";
        [JsonConverter(typeof(NullableDateOnlyConverter))]
        public DateOnly? DriverDate { get; init; }
        public bool IsSigned { get; init; }
        public bool ViaCompatibleId { get; init; }
        public int Rank { get; init; }
        public int SpecificityTier { get; init; }
        public int Completeness { get; init; }
        public string Provider { get; init; } = "";
        public ReliabilityDto? Reliability { get; init; }
    }

    private sealed record ReliabilityDto
    {
        public int Ok { get; init; }
        public int Failed { get; init; }
        public int Attempts { get; init; }
    }

    private sealed class NullableDateOnlyConverter : JsonConverter<DateOnly?>
    {
        public override DateOnly? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // A driverDate string that fails to parse becomes null rather than throwing, so one
            // bad date never fails the whole response.
            return DateOnly.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null;
        }

        public override void Write(Utf8JsonWriter writer, DateOnly? value, JsonSerializerOptions options)
        {
            if (!value.HasValue)
            {
                writer.WriteNullValue();
                return;
            }

            // Writing uses the same yyyy-MM-dd catalogue form the reader accepts, so a round trip
            // keeps the value.
            writer.WriteStringValue(DriverDate.Iso(value.Value));
        }
    }

    /// <summary>
    /// The <see cref="OfferRules.CompatibleOffset"/> used for MatchedIdRank is repeated in the
    /// WindowsWouldKeepWhatItHas call.
    /// </summary>
    private static DriverMatch ToMatch(DriverCandidateDto c, ScannedDevice device, int osBuild)
    {
        // The server returns driverDate in catalogue form (yyyy-MM-dd); the match keeps that form.
        var driverDateIso = DriverDate.Iso(c.DriverDate);
        // A match via a compatible ID is offset by 5000 in the rank.
        return new DriverMatch
        {
            Hmd5 = device.Hmd5,
            PackageId = c.PackageId,
            DeviceDescription = device.Description,
            Manufacturer = c.Provider,
            DeviceClass = device.ClassDev,
            Vendor = device.Vid,
            Product = device.Pid,
            Version = c.Version,
            DriverDateRaw = driverDateIso,
            IsSigned = c.IsSigned,
            MatchedIdRank = c.ViaCompatibleId ? c.Rank + OfferRules.CompatibleOffset : c.Rank,
            // A device without a driver is always offered; otherwise the candidate must be an
            // upgrade over the installed driver and Windows must not keep what the device has.
            UpdateAvailable = device.HasNoDriver
                || (DriverVersionComparer.IsUpgrade(device.DriverVersion, device.DriverDate, c.Version,
                        driverDateIso, device.IsStandardDriver, osBuild)
                    && !OfferRules.WindowsWouldKeepWhatItHas(c.ViaCompatibleId ? c.Rank + OfferRules.CompatibleOffset : c.Rank,
                        device.MatchingDeviceId, device.HardwareIds, device.CompatibleIds)),
            Reliability = new ReliabilityStats
            {
                InstallOk = c.Reliability?.Ok ?? 0,
                InstallBad = c.Reliability?.Failed ?? 0
            }
        };
    }

    /// <summary>Matches the given devices; null when the API can't be reached or answers wrongly.</summary>
    public async Task<List<DriverMatch>?> MatchAsync(
        IReadOnlyList<ScannedDevice> devices, int osMajor, int osMinor, int osBuild,
        string architecture, CancellationToken ct = default)
    {
        // Devices on excluded connections are not sent.
        var considered = devices
            .Where(d => !ConnectorExclusions.IsExcluded(d.Connection))
            .ToList();
        // With nothing left to send, the result is an empty list rather than null, so the caller
        // treats it as success and does not fall back.
        if (considered.Count == 0)
        {
            return [];
        }

        try
        {
            var source = new
            {
                OsBuild = osBuild, OsMajor = osMajor, OsMinor = osMinor,
                OsArch = architecture, OsProduct = 1,
                Hwids = considered.Select(d => new
                {
                    d.Hmd5,
                    HardwareIds = d.HardwareIds,
                    CompatibleIds = d.CompatibleIds
                })
            };
            using var response = await http.PostAsJsonAsync(_endpoint, source, Json, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await response.Content.ReadFromJsonAsync<MatchResponseDto>(Json, ct).ConfigureAwait(false);
            if (dto is null)
            {
                return null;
            }

            // Keys are compared ignoring case, because the service may echo the hash in a
            // different case than the scan produced.
            var byHmd5 = considered.ToLookup(d => d.Hmd5, StringComparer.OrdinalIgnoreCase);
            var matches = new List<DriverMatch>();
            foreach (var device in dto.Devices)
            {
                // A key the client never sent, or a duplicate Hmd5, resolves to nothing or to the
                // first scanned device with that hash.
                var scanned = byHmd5[device.Key].FirstOrDefault();
                // A device the service answered with no candidates gets no match entry at all,
                // instead of one without an update.
                if (scanned is null || device.Candidates.Count == 0)
                {
                    continue;
                }
                // Element 0 of Candidates is the service's best offer.
                var best = device.Candidates[0];
                matches.Add(ToMatch(best, scanned, osBuild));
            }
            return matches;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                         or OperationCanceledException
                                       && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// The trailing slash is forced so the relative "api/v1/match" is appended under any path in
    /// baseUrl; without it the last path segment would be replaced.
    /// </summary>
    private readonly Uri _endpoint = new Uri(new Uri((baseUrl ?? "https://api.catalogue.example").TrimEnd('/') + "/"), "api/v1/match");
}
