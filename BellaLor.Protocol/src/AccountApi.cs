namespace BellaLor.Protocol;

/// <summary>
/// What happened when the client tried to sign someone in or out. There are four
/// answers and the difference between <c>Rejected</c> and <c>NetworkError</c>
/// matters: wrong password means tell them, server unreachable means carry on as
/// a guest and try again later.
/// </summary>
public enum SignInResult
{
    /// <summary>A client token came back and has been stored.</summary>
    Ok,

    /// <summary>The server heard us and said no - wrong password, wrong desktop.</summary>
    Rejected,

    /// <summary>The server replied but not in any form we recognise.</summary>
    Unexpected,

    /// <summary>No answer: no network, or the server is down. Not the same as being refused.</summary>
    NetworkError,
}

/// <summary>
/// Ok is zero, so a default AccountApiResult reads as success.
/// </summary>
public enum AccountApiResult
{
    Ok,
    Rejected,
    Unavailable,
    NetworkError,
}

/// <summary>
/// Unreachable is zero, so a default SessionState reads as unreachable and never as valid.
/// </summary>
public enum SessionState
{
    Unreachable,
    Valid,
    Rejected,
}
