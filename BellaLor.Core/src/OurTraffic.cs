using System.Runtime.Versioning;

namespace BellaLor.Core;

/// <summary>Whether the current traffic is the makers' own: a debug build, or the <see cref="DebugFlag"/> being set.</summary>
[SupportedOSPlatform("windows")]
public static class OurTraffic
{
    public static bool IsOurs => IsDebugBuild || DebugFlag.IsSet;

    public static bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif
}
