// Stand-in for the maker's servers: the driver catalogue from data/catalogue.json and the matching of hardware IDs against it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace VendorServer;

/// <summary>One package of the catalogue as data/catalogue.json lists it.</summary>
internal sealed record Package
{
    public long PackageId { get; init; }
    public string File { get; init; } = "";
    public string InfName { get; init; } = "";
    public string Description { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Version { get; init; } = "";
    public DateOnly Date { get; init; }
    public bool Signed { get; init; }
    public string[] Architectures { get; init; } = [];
    public string[] HardwareIds { get; init; } = [];

    // Worked out from the zip when the catalogue loads.
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Md5 { get; set; } = "";
    /// <summary>2 (buildable) when the zip holds the INF the catalogue names, else 1 (broken descriptor).</summary>
    public int Completeness { get; set; }
}

/// <summary>A package that fits a device, and through which of its IDs.</summary>
internal sealed record Candidate(Package Package, int Rank, bool ViaCompatibleId, string MatchedId);

internal sealed class Catalogue
{
    private readonly List<Package> _packages;

    private Catalogue(List<Package> packages) => _packages = packages;

    public static Catalogue Load(string dataFolder, JsonSerializerOptions json)
    {
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dataFolder, "catalogue.json")),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var packages = doc.RootElement.GetProperty("packages").Deserialize<List<Package>>(json)!;
        foreach (var p in packages)
        {
            p.Path = System.IO.Path.Combine(dataFolder, p.File);
            var bytes = System.IO.File.ReadAllBytes(p.Path);
            p.Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            p.Md5 = Convert.ToHexStringLower(MD5.HashData(bytes));
            using var zip = new ZipArchive(new MemoryStream(bytes));
            p.Completeness = zip.Entries.Any(e => e.FullName.Equals(p.InfName, StringComparison.OrdinalIgnoreCase)) ? 2 : 1;
        }
        return new Catalogue(packages);
    }

    public Package? Find(long packageId) => _packages.FirstOrDefault(p => p.PackageId == packageId);

    /// <summary>
    /// Every package that lists one of the device's hardware IDs, else one of its compatible IDs,
    /// for the architecture asked (any when blank). The rank is the position of the matched ID in
    /// the device's own list, as Windows ranks it; best first: hardware before compatible, lower
    /// rank, newer date, higher version.
    /// </summary>
    public List<Candidate> Match(IReadOnlyList<string> hardwareIds, IReadOnlyList<string> compatibleIds, string? arch)
    {
        var found = new List<Candidate>();
        foreach (var p in _packages)
        {
            if (!string.IsNullOrWhiteSpace(arch) && !p.Architectures.Contains(ArchName(arch), StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            var fits = p.HardwareIds.Select(Canon).ToHashSet();
            var rank = IndexIn(hardwareIds, fits);
            if (rank >= 0)
            {
                found.Add(new Candidate(p, rank, false, hardwareIds[rank]));
                continue;
            }
            rank = IndexIn(compatibleIds, fits);
            if (rank >= 0)
            {
                found.Add(new Candidate(p, rank, true, compatibleIds[rank]));
            }
        }
        return found
            .OrderBy(c => c.ViaCompatibleId)
            .ThenBy(c => c.Rank)
            .ThenByDescending(c => c.Package.Date)
            .ThenByDescending(c => System.Version.TryParse(c.Package.Version, out var v) ? v : new System.Version())
            .ToList();
    }

    private static int IndexIn(IReadOnlyList<string> ids, HashSet<string> fits)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (fits.Contains(Canon(ids[i]))) return i;
        }
        return -1;
    }

    /// <summary>
    /// One spelling per ID, as the client hashes it: a leading * is its own connection part,
    /// backslashes become slashes, case and outer blanks do not count.
    /// "PCI\VEN_1AB4&amp;DEV_1002" and the payload's Con "PCI" + Hid "VEN_1AB4&amp;DEV_1002" both give "pci/ven_1ab4&amp;dev_1002".
    /// </summary>
    public static string Canon(string id)
    {
        var text = id.Trim().Replace('\\', '/').Replace("\0", "");
        if (text.StartsWith('*')) text = "*/" + text[1..];
        else if (!text.Contains('/')) text = "/" + text;
        return text.ToLowerInvariant();
    }

    /// <summary>The payload's two halves of an ID put back together.</summary>
    public static string Join(string connection, string id) =>
        connection == "*" ? "*" + id : connection.Length == 0 ? id : connection + "\\" + id;

    private static string ArchName(string arch) => arch.Trim().ToLowerInvariant() switch
    {
        "amd64" or "64" => "x64",
        "32" => "x86",
        var other => other,
    };
}
