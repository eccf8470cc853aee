using System;

namespace BellaLor.Protocol;

/// <summary>What an account knows about itself, as the server answered it.</summary>
public sealed record AccountEntitlement
{
    /// <summary>Gets the account the entitlement belongs to.</summary>
    public string Email { get; init; } = "";

    /// <summary>Gets a value indicating whether the account has Pro.</summary>
    public bool IsPro { get; init; }

    /// <summary>Gets the date Pro lapses, if any.</summary>
    public DateTime? ProUntil { get; init; }

    /// <summary>Gets a value indicating whether Pro is unlimited.</summary>
    public bool ProForever { get; init; }

    /// <summary>Gets the number of seats the account's key buys.</summary>
    public int MaxPcs { get; init; }

    /// <summary>Gets why a seat was refused, or the empty string.</summary>
    public string SeatProblem { get; init; } = "";

    /// <summary>Gets the computer a claimed seat is attached to, or the empty string.</summary>
    public string SeatClaimed { get; init; } = "";

    /// <summary>Gets the affiliate code to credit with the purchase, or the empty string.</summary>
    public string Affiliate { get; init; } = "";

    /// <summary>Gets the sealed session token.</summary>
    public string Token { get; init; } = "";

    /// <summary>Gets when the session token stops being honoured, in UTC.</summary>
    public DateTime? TokenExpiresUtc { get; init; }

    /// <summary>Gets where Pro came from, or the empty string.</summary>
    public string Origin { get; init; } = "";

    /// <summary>Gets the verification wording, or the empty string.</summary>
    public string Verified { get; init; } = "";
}
