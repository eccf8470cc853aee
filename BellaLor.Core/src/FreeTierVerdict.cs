namespace BellaLor.Core;

/// <summary>The verdict of a free-tier install check.</summary>
public enum FreeTierVerdict
{
    Allowed,
    DayUsedUp,
    MonthUsedUp,
    NoneAllowed,
}
