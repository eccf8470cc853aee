namespace BellaLor.Protocol;

/// <summary>What a signed-in account's session check said, and which <see cref="Protocol.AccountEntitlement"/> that is true of.</summary>
public sealed record SessionCheck(SessionState State, AccountEntitlement Account)
{
    /// <summary>Gets whether the client ought to take the account off this computer; true for <see cref="SessionState.Rejected"/> and only for it.</summary>
    public bool ShouldSignOut => State == SessionState.Rejected;
}
