using System.IO;

namespace BellaLor.Parser;

/// <summary>
/// Everything one driver archive yielded: a flat inventory of every file in it (with its
/// PE machine type when read), the package structure (one <see cref="InfPackage"/> per INF),
/// the per-file catalog signature verdicts and the per-HWID completeness table.
/// </summary>
public sealed class ArchiveResult
{
    public required string Path { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>Number of catalog files found in the archive.</summary>
    public int CatalogCount { get; init; }
    /// <summary>End of the catalog signer's validity period, when known.</summary>
    public DateTimeOffset? CatalogNotAfter { get; init; }
    /// <summary>True when the catalog's member-file names could be read.</summary>
    public bool CatalogNamesKnown { get; init; }
    /// <summary>SHA-256 of the archive.</summary>
    public string Sha256 { get; init; } = "";
    /// <summary>Every entry in the archive as (path, compressed size, uncompressed size).</summary>
    public IReadOnlyList<(string Path, long Compressed, long Uncompressed)> Files { get; init; }
        = Array.Empty<(string, long, long)>();
    /// <summary>Entry path → PE machine type, for files whose type could be determined.</summary>
    public IReadOnlyDictionary<string, ushort> FileMachines { get; init; }
        = new Dictionary<string, ushort>();
    /// <summary>INF files in the archive, each with its per-(section, architecture, OS-floor)
    /// install requirements.</summary>
    public IReadOnlyList<InfPackage> Packages { get; init; } = Array.Empty<InfPackage>();
    /// <summary>Per-referenced-file signature verdict.</summary>
    public IReadOnlyList<FileSignature> Signatures { get; init; } = Array.Empty<FileSignature>();
    /// <summary>
    /// The per-HWID signedness and architecture table: one row per HWID, architecture and
    /// OS floor with its <see cref="Completeness"/> State and the files that fell short.
    /// </summary>
    public IReadOnlyList<HwidCompleteness> Completeness { get; init; } = Array.Empty<HwidCompleteness>();
    /// <summary>True iff at least one architecture is in <see cref="SignedArchitectures"/>.</summary>
    public bool IsFullySigned => SignedArchitectures.Count > 0;
    /// <summary>
    /// The architectures for which every referenced file that has a verdict is
    /// Authenticode-signed, with at least one such file.
    /// </summary>
    public IReadOnlySet<InfArchitecture> SignedArchitectures
    {
        // This is recomputed on every read, including each read of IsFullySigned.
        get
        {
            // Per-file verdict across the whole archive. Every verdict is kept; when a file
            // has several, a verdict other than signed takes precedence.
            var fileStatus = new Dictionary<string, SignatureStatus>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Signatures)
            {
                if (s.FileName.Length == 0) continue;
                // Verdicts are keyed by bare file name, case-insensitive, so same-named files in
                // different folders share one verdict.
                var name = System.IO.Path.GetFileName(s.FileName);
                // Only a signed stored verdict can be overwritten, so the first non-signed verdict
                // for a name sticks: signed, unsigned, signed ends as unsigned.
                if (!fileStatus.TryGetValue(name, out var prev) || prev == SignatureStatus.SignedAuthenticode)
                    fileStatus[name] = s.Status;
            }
            // With no usable verdicts the result is empty, which also makes IsFullySigned false.
            if (fileStatus.Count == 0) return new HashSet<InfArchitecture>();

            // The INF files themselves are always part of what must be covered.
            var fileNames = Packages.Select(p => System.IO.Path.GetFileName(p.InfName))
                .Where(n => n.Length > 0).ToList();

            // The architectures present in the packages' requirement keys.
            var requiredArchs = Packages.SelectMany(p => p.Requirements.Keys.Select(k => k.Arch))
                .Distinct().ToList();
            var covered = new HashSet<InfArchitecture>();
            // Only architectures named in some requirement key are considered; packages without
            // requirements add none.
            foreach (var arch in requiredArchs)
            {
                // Every file the packages' install sections reference for this arch,
                // checked against the per-file verdicts.
                var referenced = new HashSet<string>(fileNames, StringComparer.OrdinalIgnoreCase);
                // Files are pooled across all packages for this architecture, so one unsigned file
                // in any package drops the architecture for every package.
                foreach (var pkg in Packages)
                    foreach (var (key, req) in pkg.Requirements)
                        if (key.Arch == arch) foreach (var f in req.Files) referenced.Add(System.IO.Path.GetFileName(f));
                bool any = false, allSigned = true;
                foreach (var f in referenced)
                {
                    // A file with no verdict is skipped rather than counted as unsigned, so
                    // unverified files never block an architecture.
                    if (!fileStatus.TryGetValue(f, out var fs)) continue;
                    any = true;
                    // One non-signed file settles the architecture, so the rest are not checked.
                    if (fs != SignatureStatus.SignedAuthenticode) { allSigned = false; break; }
                }
                // At least one checked file must have a verdict; an architecture whose files all
                // lack verdicts is left out.
                if (any && allSigned) covered.Add(arch);
            }
            return covered;
        }
    }
    /// <summary>Human-readable catalog signer (leaf subject) when a catalog was verified.</summary>
    public string CatalogSigner { get; init; } = "";
    /// <summary>
    /// Architecture/OS attributes from the catalog. Empty when the attributes couldn't be read.
    /// </summary>
    public IReadOnlySet<DriverCatalog.CatalogOs> CatalogOsAttributes { get; init; }
        = new HashSet<DriverCatalog.CatalogOs>();
    /// <summary>
    /// Trust class of the catalog that covers this package. Empty when unsigned.
    /// </summary>
    public string CatalogTrust { get; init; } = "";
    /// <summary>
    /// Member-file names listed by the signed catalog; empty when unsigned or unreadable.
    /// </summary>
    public IReadOnlySet<string> CatalogMemberNames { get; init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when no usable driver inventory could be produced from the archive.
    /// Null = inventory available.
    /// </summary>
    public string? Failure { get; init; }
    /// <summary>Detail behind a non-null <see cref="Failure"/>. Null when no failure.</summary>
    public string? FailureDetail { get; init; }
    /// <summary>True when a usable driver inventory was produced.</summary>
    public bool Ok => Failure is null;
}
