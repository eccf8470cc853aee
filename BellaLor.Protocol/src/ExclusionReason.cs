/*
 * Exclusion reasons as single bits, so several can be combined in one value.
 */
namespace BellaLor.Protocol;

[Flags]
public enum ExclusionReason
{
    None = 0,
    NoHardwareOrCompatibleIds = 1 << 0,
    Phantom = 1 << 1,
    Duplicate = 1 << 2,
    Hidden = 1 << 3,
    Ignored = 1 << 4,
    NoInfAndNotUnknown = 1 << 5,
    NotSubmittable = 1 << 6,
    ExcludedConnector = 1 << 7,
}
