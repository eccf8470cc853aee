namespace BellaLor.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>
/// One entry in the ignore list.
/// </summary>
/// <param name="Hmd5">The device's HMD5.</param>
/// <param name="Version">The one ignored version, or empty for the whole device.</param>
/// <param name="Name">The name the entry was recorded under, empty if none had been seen.</param>
[SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "Returned by IgnoreList.All().")]
public readonly record struct IgnoredEntry(
    string Hmd5,
    string Version,
    string Name
)
{
    /// <summary>
    /// Whether this entry silences every version of the device, rather than one.
    /// </summary>
    public bool IsWholeDevice => this.Version.Length == 0;

    /// <summary>
    /// The name to put in front of the user: the recorded one, or the HMD5 when nothing was
    /// ever recorded, rather than a blank row.
    /// </summary>
    public string DisplayName => this.Name.Length > 0 ? this.Name : this.Hmd5;
}

/// <summary>
/// The per-user "do not offer this update again" list.
/// </summary>
/// <remarks>
/// Two kinds of entry: <b>version</b> ignores silence one HMD5 at one version (the next,
/// newer, version of that device still comes through), and <b>device</b> entries
/// silence the HMD5 at every version. The list is kept in the registry under
/// <c>HKCU\...\BellaLorNet\Ignored</c>.
/// </remarks>
[SupportedOSPlatform("windows")]
[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Targets Windows.")]
public sealed class IgnoreList
{
    // Per-user, so one person's "don't bother me again" never silences anyone
    // else's machine.
    private const string KeyPath = @"SOFTWARE\Innovative Solutions\BellaLorNet\Ignored";

    // Between the fields of one record.
    private const char Separator = '\t';

    /// <summary>
    /// Version entries are keyed by "hmd5|version" and device entries by HMD5 alone. Both compare
    /// case-insensitively, so differently-cased copies of one HMD5 collapse into one entry.
    /// </summary>
    private readonly Dictionary<string, IgnoredEntry> _versions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IgnoredEntry> _devices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="IgnoreList"/> class, loaded from
    /// the registry.
    /// </summary>
    public IgnoreList() => this.Reload();

    /// <summary>
    /// Re-reads the whole list from the registry, replacing what was in memory.
    /// </summary>
    public void Reload()
    {
        // Both maps are cleared before the key is opened, so a missing key leaves an empty list
        // rather than stale entries.
        this._versions.Clear();
        this._devices.Clear();

        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key is null)
        {
            return;
        }

        // A value of the wrong kind or one that is absent reads as no records rather than failing.
        foreach (var record in key.GetValue("Versions") as string[] ?? [])
        {
            if (ParseVersion(record) is { } parsed)
            {
                // When a key repeats, the later record replaces the earlier one, so duplicates in
                // the registry load as a single entry.
                this._versions[VersionKey(parsed.Hmd5, parsed.Version)] = parsed;
            }
        }

        foreach (var record in key.GetValue("Devices") as string[] ?? [])
        {
            if (ParseDevice(record) is { } parsed)
            {
                this._devices[parsed.Hmd5] = parsed;
            }
        }
    }

    /// <summary>
    /// Every ignored entry, devices first then versions, each group sorted by display name.
    /// </summary>
    public IReadOnlyList<IgnoredEntry> All() =>
        [
            .. this._devices.Values.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase),
            .. this._versions.Values.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase),
        ];

    /// <summary>
    /// Records <c>hmd5@version</c> so the next scan stops offering that one build.
    /// </summary>
    /// <param name="hmd5">The device's HMD5.</param>
    /// <param name="version">The version to silence, at this HMD5 only.</param>
    /// <param name="name">The device name, kept so the list is readable rather than a wall of hashes.</param>
    public void IgnoreVersion(string hmd5, string version, string name = "")
    {
        // An empty HMD5 is dropped without saving, matching ParseDevice, which also rejects an
        // empty HMD5.
        if (hmd5.Length == 0)
        {
            return;
        }

        // Re-ignoring the same pair overwrites the stored name rather than adding a second row.
        this._versions[VersionKey(hmd5, version)] = new IgnoredEntry(hmd5, version, name);
        this.Save();
    }

    /// <summary>
    /// Silences <c>hmd5</c> at every version.
    /// </summary>
    public void IgnoreDevice(string hmd5, string name = "")
    {
        if (hmd5.Length == 0)
        {
            return;
        }

        this._devices[hmd5] = new IgnoredEntry(hmd5, "", name);
        this.Save();
    }

    /// <summary>
    /// Takes this one entry off the list.
    /// </summary>
    public void Remove(IgnoredEntry entry)
    {
        // The entry's Version picks which map to search, so removal works from an entry returned
        // by All().
        var removed = entry.IsWholeDevice ? this._devices.Remove(entry.Hmd5) : this._versions.Remove(VersionKey(entry.Hmd5, entry.Version));
        // Nothing is written when the entry was not found, which avoids a needless registry write.
        if (removed)
        {
            this.Save();
        }
    }

    /// <summary>
    /// Whether <paramref name="hmd5" /> is silenced at every version.
    /// </summary>
    public bool IsDeviceIgnored(string hmd5) => this._devices.ContainsKey(hmd5);

    /// <summary>
    /// Whether <c>hmd5@version</c> is silenced specifically (not via a
    /// whole-device entry).
    /// </summary>
    public bool IsVersionIgnored(string hmd5, string version) => this._versions.ContainsKey(VersionKey(hmd5, version));

    /// <summary>
    /// Whether an update at <paramref name="version" /> is suppressed by
    /// either a whole-device or that-exact-version entry.
    /// </summary>
    public bool IsSuppressed(string hmd5, string version) =>
        this.IsDeviceIgnored(hmd5) || this.IsVersionIgnored(hmd5, version);

    /// <summary>
    /// Clears every ignore, in memory and in the registry.
    /// </summary>
    public void Clear()
    {
        this._versions.Clear();
        this._devices.Clear();
        // Saving the empty maps writes empty multi-string values rather than deleting them, so the
        // next load reads no records.
        this.Save();
    }

    /// <summary>
    /// Writes the list back, under a separator no field can contain.
    /// </summary>
    /// <remarks>
    /// The old <c>hmd5|version</c> shape is still read (and rewritten as this one),
    /// so an entry made before names were recorded keeps working.
    /// </remarks>
    private void Save()
    {
        // CreateSubKey opens the key if it exists or makes it, so the first ignore works on a
        // fresh profile.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key?.SetValue("Versions", this._versions.Values.Select(e => Join(e.Hmd5, e.Version, e.Name)).ToArray(), RegistryValueKind.MultiString);

        if (key is null)
        {
            return;
        }

        // Each device record is written as HMD5 then name, the shape ParseDevice reads back.
        key.SetValue("Devices", this._devices.Values.Select(e => Join(e.Hmd5, e.Name)).ToArray(), RegistryValueKind.MultiString);
    }

    // A displayed name can carry a tab of its own; blanking it keeps record and field count apart.
    private static string Join(params string[] fields) =>
        string.Join(Separator, fields.Select(f => f.Replace(Separator, ' ')));

    private static IgnoredEntry? ParseVersion(string? record)
    {
        // A tab-separated record of two or more fields is taken as the current shape. Any extra
        // fields past the name are ignored.
        var fields = (record ?? "").Split(Separator);
        if (fields.Length >= 2)
        {
            return new IgnoredEntry(fields[0], fields[1], fields.Length > 2 ? fields[2] : "");
        }

        // The shape written before names were recorded.
        var bar = (record ?? "").IndexOf('|', StringComparison.Ordinal);
        // No bar, or a bar in first place (an empty HMD5), rejects the record.
        if (bar <= 0)
        {
            return null;
        }

        // The split is at the first bar, so a version containing a bar stays whole. Legacy records
        // load with no name until the next save rewrites them in the tab form.
        return new IgnoredEntry((record ?? "").Substring(0, bar), (record ?? "").Substring(bar + 1), "");
    }

    private static IgnoredEntry? ParseDevice(string? record)
    {
        var fields = (record ?? "").Split(Separator);
        // Split always yields at least one field, so fields[0] exists even for an empty record. A
        // record with an empty first field is rejected.
        return fields[0].Length > 0 ? new IgnoredEntry(fields[0], "", fields.Length > 1 ? fields[1] : "") : null;
    }

    /// <summary>
    /// The bar joins the in-memory key only. It matches the legacy record shape but is never
    /// written to the registry in this form.
    /// </summary>
    private static string VersionKey(string hmd5, string version) => hmd5 + "|" + version;
}
