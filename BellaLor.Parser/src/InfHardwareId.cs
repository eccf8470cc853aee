namespace BellaLor.Parser;

/// <summary>
/// One hardware ID a package's INF binds, resolved far enough that its
/// specificity can be judged:
///   - the install section the match line points at,
///   - the architecture that section is declared on,
///   - a description, where one is available.
/// </summary>
public sealed record InfHardwareId
{
    /// <summary>
    /// Hwid, Kind and InstallSection are required, so every instance has all three set; the rest
    /// fall back to empty strings, 0 and the enum's default.
    /// </summary>
    public required string Hwid { get; init; }
    public required HwidKind Kind { get; init; }

    public required string InstallSection { get; init; }

    /// <summary>The device description, where available.</summary>
    public string Description { get; init; } = "";

    /// <summary>What the install section was declared for.</summary>
    public InfArchitecture Architecture { get; init; }

    /// <summary>
    /// The minimum OS build the install section's decoration requires.
    /// </summary>
    public long MinOsBuild { get; init; }

    /// <summary>The decoration of the install section.</summary>
    public string Decoration { get; init; } = "";
}
