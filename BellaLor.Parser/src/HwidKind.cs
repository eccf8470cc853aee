namespace BellaLor.Parser;

/// <summary>
/// The first ID of a models line is its hardware ID; every later one is a compatible ID.
/// </summary>
public enum HwidKind
{
    HardwareId,
    CompatibleId,
}
