namespace BellaLor.Core;

/// <summary>Whether the partner offers are shown to members.</summary>
public enum MemberOffersMode
{
    None,
    Shown,
}

/// <summary>
/// What this build allows: the free tier's allowance, whether partner offers are shown and whether support goes through
/// partners. Fixed in the build; nothing on the machine changes it.
/// </summary>
public sealed class AppPolicy
{
    public static AppPolicy Current { get; } = new();

    public int FreeInstallsPerDay { get; } = FreeTierLimit.DefaultPerDay;

    public int FreeInstallsPerMonth { get; } = FreeTierLimit.DefaultPerMonth;

    public MemberOffersMode MemberOffersMode { get; } = MemberOffersMode.Shown;

    public bool SupportIsPartners { get; }
}
