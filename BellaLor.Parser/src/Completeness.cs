namespace BellaLor.Parser;

/// <summary>
/// Whether an install section's files are all in the package.
/// </summary>
public enum Completeness
{
    /// <summary>Nothing to judge: no resolved section, or one that Needs a section not at hand.</summary>
    Unknown,
    /// <summary>A file the section copies is not in the package.</summary>
    BrokenDescriptor,
    /// <summary>Every file the section copies is in the package.</summary>
    Buildable,
}
