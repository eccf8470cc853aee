using System.Text.Json;
using System.Text.Json.Serialization;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>One remembered outcome for one driver build.</summary>
/// <exclude/>
public sealed class UpdateHistoryEntry
{
    /// <summary>The driver's permanent id.</summary>
    public string Hmd5 { get; set; } = "";

    public string DeviceName { get; set; } = "";
    public string Manufacturer { get; set; } = "";

    public string InstalledVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public string AvailableDate { get; set; } = "";

    /// <summary>First time the app saw this outcome.</summary>
    public DateTime FirstSeenUtc { get; set; }

    public long PackageId { get; set; }

    /// <summary>When the recorded outcome last changed; unset on older files, where
    /// <see cref="ChangedUtc"/> falls back to <see cref="FirstSeenUtc"/>.</summary>
    public DateTime OutcomeAtUtc { get; set; }

    /// <summary>
    /// The time the row should be read by: <see cref="OutcomeAtUtc"/>, or
    /// <see cref="FirstSeenUtc"/> when that was never set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime ChangedUtc => OutcomeAtUtc == default ? FirstSeenUtc : OutcomeAtUtc;

    /// <summary>
    /// Its value is not read or set anywhere in these files.
    /// </summary>
    public string DetailKey { get; set; }

    /// <summary>The driver id together with the available build.</summary>
    [JsonIgnore]
    public string Key => Hmd5 + "|" + AvailableVersion;

    /// <summary>
    /// Stored as the enum's name rather than its number, so reordering UpdateOutcome does not
    /// change the meaning of saved files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public UpdateOutcome Outcome { get; set; }

    public string Detail { get; set; } = "";

    /// <summary>
    /// The values the Detail template was filled with, as text in the same order as its holes.
    /// Empty when the detail had no variables.
    /// </summary>
    public string[] DetailArgs { get; set; } = Array.Empty<string>();
}
