namespace BellaLor.Parser;

/// <summary>
/// The architecture an INF decoration names. Any is the zero value: an undecorated
/// section, or a decoration such as "NT.10.0" that names no architecture.
/// </summary>
public enum InfArchitecture
{
    Any,
    X86,
    X64,
    Arm,
    Arm64,
    Ia64,
}
