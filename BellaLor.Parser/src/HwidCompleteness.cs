namespace BellaLor.Parser;

/// <summary>
/// Installability verdict for one (device, architecture, OS floor): a single HWID row
/// in the hardware-support table.
///
/// <para>A package is installable only if every file its install sections ship is present
/// and has a catalog signature covering the target architecture. The consumer gets a
/// per-HWID list keyed by (Hwid, Architecture, MinOsBuild).</para>
///
/// <para><see cref="State"/> reuses the existing <see cref="Completeness"/> enum, so
/// downstream tooling that already asks "is this INF install-complete?" keeps working.</para>
/// </summary>
public sealed record HwidCompleteness(
    /// <summary>INF file name with extension (case preserved).</summary>
    string InfName,
    string Hwid,
    HwidKind Kind,
    /// <summary>The architecture this verdict applies to.</summary>
    InfArchitecture Architecture,
    /// <summary>The OS floor (build number) this verdict applies to.</summary>
    long MinOsBuild,
    Completeness State,
    /// <summary>Install-section files for this (arch, floor) that are missing or lack a
    /// catalog signature.</summary>
    IReadOnlyList<string> MissingFiles);
