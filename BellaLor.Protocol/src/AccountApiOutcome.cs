namespace BellaLor.Protocol;

/// <summary>Typed outcome of an account-data request.</summary>
/// <param name="Result">Whether the lookup succeeded and how.</param>
/// <param name="Account">The decoded account data, or <see langword="null"/> on failure paths that have nothing to return.</param>
/// <param name="Message">A short user-facing string.</param>
public sealed record AccountApiOutcome(AccountApiResult Result, AccountEntitlement Account, string Message);
