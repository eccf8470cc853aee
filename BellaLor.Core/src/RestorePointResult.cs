namespace BellaLor.Core;

/// <summary>What an attempt to create a restore point came to.</summary>
public enum RestorePointResult
{
    Created,
    Throttled,
    Disabled,
    Failed,
    ElevationDeclined,
}
