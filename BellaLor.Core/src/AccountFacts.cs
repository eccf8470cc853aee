using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>
/// The account's own facts, in the account's own words — its plan, its seats, and where
/// the answer came from.
/// </summary>
public static class AccountFacts
{
    /// <summary>
    /// Plan text has its own comma, e.g. "PRO, no expiry, 3 PC(s), a BellaLor 17 account".
    /// </summary>
    public static string Describe(AccountEntitlement account) => $"{Plan(account)}, {Seats(account)}, {Origin(account)}";

    public static string Plan(AccountEntitlement account)
    {
        // ProForever wins over any ProUntil date.
        if (account.ProForever) return "PRO, no expiry";
        return account.ProUntil is { } until ? $"PRO until {until:yyyy-MM-dd}" : "no licence on the account";
    }

    /// <summary>
    /// Any negative MaxPcs means unlimited; zero prints as "0 PC(s)".
    /// </summary>
    public static string Seats(AccountEntitlement account) =>
        account.MaxPcs < 0 ? "unlimited PCs" : $"{account.MaxPcs} PC(s)";

    /// <summary>
    /// Verified only changes the text for bellalor17. Other known origins ignore it, and a null or
    /// empty origin falls to the last case.
    /// </summary>
    public static string Origin(AccountEntitlement account) => (account.Origin, account.Verified) switch
    {
        ("bellalor17", "dmx4") => "a BellaLor 17 account, checked against BellaLor 17 just now",
        ("bellalor17", "local") =>
            "a BellaLor 17 account, checked against our copy of it - a renewal bought in BellaLor 17 since the last read-through would not be in this answer",
        ("bellalor17", _) => "a BellaLor 17 account",
        ("registration", _) => "an account created in this app while activating a registration code",
        ("debug", _) => "an account invented from /debug, which belongs to no customer",
        (string origin, _) when origin.Length > 0 => $"an account this build does not recognise the origin of ({origin})",
        _ => "the server did not say where this account came from",
    };
}
