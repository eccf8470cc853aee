namespace BellaLor.Core;

/// <summary>
/// Whether this is a build for the makers' own use. Fixed when the build is made - set in a debug build only - and never read
/// from anything an end user can change, since it opens the free-tier overrides (<see cref="FreeTierLimit.ReadOverride"/>).
/// </summary>
public static class DebugFlag
{
    public static bool IsSet =>
#if DEBUG
        true;
#else
        false;
#endif
}
