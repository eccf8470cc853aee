namespace BellaLor.Core;

/// <summary>
/// What happened to one offer. Stored by name in history.json.
/// </summary>
public enum UpdateOutcome
{
    /// <summary>Offered and recorded, nothing done with it yet. Zero, so a row <see cref="UpdateHistory.RecordFound"/> adds
    /// takes no free-tier slot and counts as no failure.</summary>
    Found,
    Installed,
    Failed,
    Unresolved,
    CheckFailed,
    InstalledButFaulty,
    RolledBack,
}
