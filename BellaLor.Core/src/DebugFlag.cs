namespace BellaLor.Core;

/// <summary>
/// Whether this is a build for the makers' own use. It is never read from anything a user can change,
/// since it opens the free-tier overrides (<see cref="FreeTierLimit.ReadOverride"/>), and no build made
/// from this tree sets it: the free-tier allowance stays in force in every build.
/// </summary>
public static class DebugFlag
{
    public static bool IsSet => false;
}
