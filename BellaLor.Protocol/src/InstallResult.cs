/*
 * Outcomes an install attempt can report, including rollback and never attempted.
 */
namespace BellaLor.Protocol;

public enum InstallResult
{
    Installed,
    Failed,
    RolledBack,
    InstalledButFaulty,
    AlreadyCurrent,
    NotAttempted,
}
