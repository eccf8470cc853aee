using System.Globalization;

namespace BellaLor.Parser;

/// <summary>
/// One architecture and minimum OS build the package declares a models section for. Decoration is
/// empty for the undecorated section.
/// </summary>
public readonly record struct InfTarget(InfArchitecture Architecture, long MinOsBuild, string Decoration);

public sealed class InfPackage
{
    public string InfName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string ClassGuid { get; init; } = "";
    public string CatalogFile { get; init; } = "";
    public string DriverVersion { get; init; } = "";

    /// <summary>Empty when the DriverVer date cannot be parsed.</summary>
    public DateOnly? DriverDate { get; init; }

    /// <summary>Packed version for numeric comparison: major.minor.build.revision, 16 bits each.</summary>
    public long VersionKey { get; init; }

    public IReadOnlyList<InfHardwareId> HardwareIds { get; init; } = [];
    public IReadOnlyList<InfTarget> Targets { get; init; } = [];

    /// <summary>Every copy source and service binary, resolved per install section, architecture and minimum OS build.</summary>
    public IReadOnlyDictionary<(string Section, InfArchitecture Arch, long MinOsBuild), SectionRequirements> Requirements { get; init; }
        = new Dictionary<(string, InfArchitecture, long), SectionRequirements>();

    /// <summary>Union across all resolved sections.</summary>
    public IReadOnlySet<string> CopiedFileNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Warnings { get; init; } = [];

    static readonly InfArchitecture[] AllArchitectures = [InfArchitecture.X86, InfArchitecture.X64, InfArchitecture.Arm, InfArchitecture.Arm64, InfArchitecture.Ia64];

    public static InfPackage Parse(InfDocument doc, string infName)
        => Parse(doc, infName, null);

    /// <summary>
    /// <paramref name="siblings"/> is the archive's INF set keyed by file name and
    /// <paramref name="reference"/> the INFs outside the archive; both are used to resolve
    /// sections that an install section pulls in from other INFs.
    /// </summary>
    public static InfPackage Parse(InfDocument doc, string infName, IReadOnlyDictionary<string, InfDocument>? siblings, InfReferenceSet? reference = null)
    {
        var warnings = new List<string>();

        var driverVer = ParseDriverVer(doc.ResolveStrings(doc.GetValue("Version", "DriverVer") ?? ""));
        // A DriverVer that resolves to empty text is reported the same as a missing key.
        if (doc.ResolveStrings(doc.GetValue("Version", "DriverVer") ?? "").Length == 0)
            warnings.Add("no DriverVer in [Version]");

        var hwids = new List<InfHardwareId>();
        var targets = new HashSet<InfTarget>();

        var manufacturers = doc.Lines("Manufacturer");
        if (manufacturers.Count == 0) warnings.Add("no [Manufacturer] section");

        foreach (var line in manufacturers)
        {
            var eq = line.IndexOf('=');
            // Skips lines without '=' and lines with nothing before it.
            if (eq <= 0) continue;

            var rhs = InfDocument.SplitFields(line[(eq + 1)..]);
            var baseSection = rhs[0];

            if (rhs.Length == 1)
            {
                // A manufacturer with no decorations is collected once, as architecture Any with
                // minimum build 0.
                CollectModels(doc, baseSection, "", hwids, targets, warnings);
            }
            else
            {
                var decoratedArchs = new HashSet<InfArchitecture>();

                foreach (var deco in rhs.Skip(1))
                {
                    var sectionName = baseSection + "." + deco;
                    // Only the architecture matters here. Two decorations for the same
                    // architecture with different builds still block fall-through for that
                    // architecture only once.
                    var (arch, _) = ParseDecoration(deco);
                    decoratedArchs.Add(arch);

                    if (doc.HasSection(sectionName))
                        CollectModels(doc, sectionName, deco, hwids, targets, warnings);
                    else
                        warnings.Add($"models section [{sectionName}] referenced but not defined");
                }

                // Only architectures without a decorated entry fall through to the
                // bare section. A decorated section (.NTAMD64) is used on its own
                // architecture and no other.
                var fallthrough = decoratedArchs.Contains(InfArchitecture.Any)
                    ? Array.Empty<InfArchitecture>()
                    : AllArchitectures.Where(a => !decoratedArchs.Contains(a)).ToArray();

                // Example: "Foo, NTamd64" collects [Foo.NTamd64] for X64, then the bare [Foo] once
                // each for X86, Arm, Arm64 and Ia64. Each pass adds its own IDs and target. A
                // decoration that parses to Any, such as "NT.10.0", suppresses fall-through
                // entirely.
                if (fallthrough.Length > 0 && doc.HasSection(baseSection))
                    foreach (var arch in fallthrough)
                        CollectModels(doc, baseSection, "", hwids, targets, warnings, archOverride: arch);
            }
        }

        // An ID repeated with the same kind, architecture and minimum build should map to one
        // install section. When it maps to several, the first declared one is kept and the
        // conflict is reported.
        var distinctHardwareIds = hwids.GroupBy(h => (h.Hwid, h.Kind, h.Architecture, h.MinOsBuild)).Select(g =>
        {
            // GroupBy keeps source order inside each group, so First is the earliest declared
            // entry.
            var winner = g.First();
            if (g.Skip(1).Any(o => !string.Equals(o.InstallSection, winner.InstallSection, StringComparison.OrdinalIgnoreCase)))
            {
                warnings.Add($"{winner.Hwid} maps to more than one install section " +
                    $"({string.Join(", ", g.Select(x => x.InstallSection).Distinct())}); " +
                    $"using the first declared, [{winner.InstallSection}]");
            }
            return winner;
        }).ToList();

        if (distinctHardwareIds.Count == 0) warnings.Add("no hardware IDs found");
        // Guarantees Targets is never empty. An INF with no usable models is reported as Any,
        // build 0.
        if (targets.Count == 0) targets.Add(new InfTarget(InfArchitecture.Any, 0, ""));

        var resolver = new CopyFilesResolver(doc, siblings, reference);
        var requirements = new Dictionary<(string, InfArchitecture, long), SectionRequirements>();
        var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Requirements follow the install sections the hardware IDs actually use, per
        // architecture and minimum OS build.
        foreach (var group in distinctHardwareIds.Where(h => h.InstallSection.Length > 0)
                                                .GroupBy(h => (h.InstallSection, h.Architecture, h.MinOsBuild)))
        {
            var (section, arch, minOs) = group.Key;
            // Resolved once per distinct key. All IDs sharing a section, architecture and build
            // share one result.
            var r = resolver.Resolve(section, arch, minOs);
            requirements[group.Key] = r;
            copied.UnionWith(r.Files);
            if (r.UnresolvedNeeds.Count > 0)
                warnings.Add($"[{section}] on {arch} Needs a section from an INF not in the " +
                    $"archive ({string.Join(", ", r.UnresolvedNeeds)}); completeness unknown");
        }

        return new InfPackage
        {
            InfName = infName,
            Provider = doc.ResolveStrings(doc.GetValue("Version", "Provider") ?? ""),
            ClassName = doc.ResolveStrings(doc.GetValue("Version", "Class") ?? ""),
            ClassGuid = doc.GetValue("Version", "ClassGUID") ?? "",
            CatalogFile = FirstDeclaredCatalog(doc),
            DriverVersion = driverVer.DriverVersion,
            DriverDate = driverVer.Date,
            VersionKey = PackVersion(driverVer.DriverVersion),
            HardwareIds = distinctHardwareIds,
            Targets = [.. targets],
            Requirements = requirements,
            CopiedFileNames = copied,
            Warnings = warnings,
        };
    }

    static void CollectModels(InfDocument doc, string section, string decoration,
                              List<InfHardwareId> hwids, HashSet<InfTarget> targets,
                              List<string> warnings, InfArchitecture? archOverride = null)
    {
        var entries = doc.Lines(section);
        // Undefined and empty sections both contribute no target and no IDs. Only a
        // declared-but-empty section is warned about here.
        if (entries.Count == 0)
        {
            // An empty decorated section is the idiom for dropping an OS outright.
            // It contributes no targets.
            if (doc.HasSection(section))
                warnings.Add($"models section [{section}] declared but empty - OS deliberately unsupported");
            return;
        }

        var (arch, minOs) = ParseDecoration(decoration);
        // Fall-through passes the bare section with an empty decoration, which parses to Any. The
        // override stamps the concrete architecture, while MinOsBuild stays 0 and Decoration stays
        // empty.
        var effectiveArch = archOverride ?? arch;
        targets.Add(new InfTarget(effectiveArch, minOs, decoration));

        foreach (var entry in entries)
        {
            var eq = entry.IndexOf('=');
            if (eq <= 0) continue;
            var description = doc.ResolveStrings(entry[..eq].Trim());

            var rhs = InfDocument.SplitFields(entry[(eq + 1)..]);
            // Needs an install section and at least one ID.
            if (rhs.Length < 2) continue;

            // First field is the install section; the rest are IDs, in preference order.
            var installSection = rhs[0];
            for (int i = 1; i < rhs.Length; i++)
            {
                // The first ID is the hardware ID; every later one is a compatible ID.
                var hwid = doc.ResolveStrings(rhs[i]);
                if (hwid.Length == 0) continue;

                // A '%' left after resolution means a token with no string entry. The ID is
                // dropped rather than stored with the token text.
                if (hwid.Contains('%'))
                {
                    warnings.Add($"unresolved token in hardware ID: {hwid}");
                    continue;
                }

                // Normalize trims and upper-cases, so the later grouping treats IDs differing only
                // in case as the same ID.
                hwids.Add(new InfHardwareId { Hwid = Normalize(hwid), Kind = i == 1 ? HwidKind.HardwareId : HwidKind.CompatibleId,
                    InstallSection = installSection, Description = description,
                    Architecture = effectiveArch, MinOsBuild = minOs, Decoration = decoration });
            }
        }
    }

    /// <summary>Normalizes a hardware ID the way Windows matches it — case-insensitively.</summary>
    internal static string Normalize(string hwid) => hwid.Trim().ToUpperInvariant();

    /// <summary>
    /// `NTx86`, `NTAMD64.10.0`, `NTAMD64.10.0...16299`, `NT.10.0.1..22000`.
    /// </summary>
    public static (InfArchitecture Architecture, long MinOsBuild) ParseDecoration(string decoration)
    {
        if (decoration.Length == 0) return (InfArchitecture.Any, 0);

        // Fields are positional: architecture, major, minor, product type, suite mask, build, so
        // "NTAMD64.10.0...16299" yields NTAMD64, 10, 0, "", "", 16299.
        var parts = decoration.Split('.');

        // An unrecognized prefix is treated like plain "NT", as Any.
        var arch = parts[0].ToLowerInvariant() switch
        {
            "ntamd64" => InfArchitecture.X64,
            "ntx86" => InfArchitecture.X86,
            "ntarm64" => InfArchitecture.Arm64,
            "ntarm" => InfArchitecture.Arm,
            "ntia64" => InfArchitecture.Ia64,
            "nt" => InfArchitecture.Any,
            _ => InfArchitecture.Any,
        };

        // An empty or non-numeric field reads as 0 and keeps its slot. Product type and suite mask
        // are ignored.
        var numeric = parts.Skip(1)
            .Select(p => p.Length > 0 && p.All(char.IsDigit) ? long.Parse(p, CultureInfo.InvariantCulture) : 0)
            .ToArray();

        // Major is scaled by 10^10, minor by 10^8, and build is added as is. "NTAMD64.10.0" gives
        // 100_000_000_000. "NTAMD64.10.0...16299" gives 100_000_016_299. Order holds only while
        // minor < 100 and build < 10^8.
        long minOs = numeric.Length switch
        {
            0 => 0,
            1 => numeric[0] * 10_000_000_000,
            < 5 => numeric[0] * 10_000_000_000 + numeric[1] * 100_000_000,
            _ => numeric[0] * 10_000_000_000 + numeric[1] * 100_000_000 + numeric[4],
        };

        return (arch, minOs);
    }

    // DriverVer is `date,version`; an unparseable date is left undefined.
    internal static (DateOnly? Date, string DriverVersion) ParseDriverVer(string value)
    {
        if (value.Length == 0) return (null, "");

        // Splits on the first comma only. Any further commas stay in the version text.
        var parts = value.Split(',', 2);
        var datePart = parts[0].Trim();
        var verPart = parts.Length > 1 ? parts[1].Trim() : "";

        // Any other date form, such as yyyy-MM-dd, gives a null date while the version is still
        // returned.
        DateOnly? date = DateOnly.TryParseExact(datePart,
                ["MM/dd/yyyy", "M/d/yyyy", "MM-dd-yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        return (date, verPart);
    }

    /// <summary>
    /// The catalog a signed INF is verified against: an undecorated `CatalogFile` wins,
    /// otherwise the first one declared.
    /// </summary>
    static string FirstDeclaredCatalog(InfDocument doc)
    {
        var declared = doc.DeclaredCatalogs().ToList();
        // An undecorated entry wins even when decorated ones are declared before it.
        return declared.FirstOrDefault(d => d.Architecture.Length == 0).Path
            ?? declared.Select(d => d.Path).FirstOrDefault()
            ?? "";
    }

    internal static long PackVersion(string version)
    {
        // An empty version packs to 0.
        if (version.Length == 0) return 0;
        var segments = version.Split('.');
        long key = 0;
        // Always four segments. Missing ones pack as 0 and segments past the fourth are ignored.
        for (int i = 0; i < 4; i++)
        {
            long n = 0;
            if (i < segments.Length)
            {
                // Only leading digits count: "2b" reads as 2 and "b2" as 0. Values above 65535 are
                // clamped to 0xFFFF.
                var digits = new string(segments[i].TakeWhile(char.IsDigit).ToArray());
                if (digits.Length > 0 && long.TryParse(digits, out var parsed))
                    n = Math.Min(parsed, 0xFFFF);
            }
            // Shifting before OR leaves the first segment in the top 16 bits. "10.0.19041.1" packs
            // to 0x000A_0000_4A61_0001.
            key = (key << 16) | n;
        }
        return key;
    }
}
