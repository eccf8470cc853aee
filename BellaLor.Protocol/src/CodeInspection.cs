using System;

namespace BellaLor.Protocol;

/// <summary>What a key showed before it was spent.</summary>
public sealed record CodeInspection
{
    /// <summary>Gets which state came back.</summary>
    public string State { get; init; } = "unknown";

    /// <summary>Gets the refusal, or the empty string when there is none.</summary>
    public string Problem { get; init; } = "";

    /// <summary>Gets a value indicating whether the server refused the code.</summary>
    public bool IsRefused => Problem is { Length: > 0 };

    /// <summary>Gets the product the code buys.</summary>
    public string ProductCode { get; init; } = "";

    /// <summary>Gets the seats the code buys.</summary>
    public int Seats { get; init; }

    /// <summary>Gets the seats already used.</summary>
    public int SeatsUsed { get; init; }

    /// <summary>Gets how long the code buys Pro, or <see langword="null"/> when the server did not say.</summary>
    public int? TermDays { get; init; }

    /// <summary>Gets when the code expires, if known.</summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>Gets the suggested account address, or <see langword="null"/>.</summary>
    public string? SuggestedEmail { get; init; }

    /// <summary>Gets the account holding the seat, or <see langword="null"/> when it is not recorded.</summary>
    public string? HeldBy { get; init; }

    /// <summary>Gets whether the holder is this account.</summary>
    public bool HeldByYou { get; init; }

    /// <summary>Gets the identity of the computer holding the seat.</summary>
    public string HeldComputerId { get; init; } = "";

    /// <summary>Gets when the holder claimed the seat, or <see langword="null"/>.</summary>
    public DateTime? HeldClaimedUtc { get; init; }

    /// <summary>Gets when the holder was last seen, or <see langword="null"/>.</summary>
    public DateTime? HeldLastSeenUtc { get; init; }

    /// <summary>Gets whether the state is <c>fresh</c>.</summary>
    public bool IsFresh => State == "fresh";

    /// <summary>Gets whether the state is <c>held-here</c>.</summary>
    public bool IsHeldHere => State == "held-here";

    /// <summary>Gets whether the code was redeemed and every seat is used.</summary>
    public bool IsTaken => State == "redeemed" && IsFull;

    /// <summary>Gets whether the code already has every seat used; false when <see cref="Seats"/> is 0.</summary>
    public bool IsFull => Seats > 0 && SeatsUsed >= Seats;

    /// <summary>Describes who holds the seat, on which machine, since when, and how many seats are used.</summary>
    public string DescribeHolder()
    {
        // HeldByYou decides the wording even when HeldBy is null, so this account is still named
        // as holder when no address was recorded.
        string holder = HeldByYou
            ? "THIS ACCOUNT (" + (HeldBy ?? "address not recorded") + ")"
            : HeldBy ?? "an account this seat does not name";
        // The times are printed as stored and labelled UTC without conversion, so callers must set
        // them in UTC; a missing time adds no text at all.
        string claimed = HeldClaimedUtc is DateTime claimedUtc
            ? $", claimed {claimedUtc:yyyy-MM-dd HH:mm} UTC"
            : "";
        string lastSeen = HeldLastSeenUtc is DateTime lastSeenUtc
            ? $", last seen {lastSeenUtc:yyyy-MM-dd HH:mm} UTC"
            : "";
        // Pieces join in a fixed order, each optional one bringing its own leading comma. With two
        // of three seats used, the text ends ", seat 2 of 3"; counts are shown unchecked, so Seats
        // of 0 gives "seat 0 of 0".
        return "it is held by " + holder
            + ", machine " + (HeldComputerId ?? "not recorded")
            + claimed
            + lastSeen
            + $", seat {SeatsUsed} of {Seats}";
    }
}
