namespace BellaLor.Core;

/// <summary>What giving the machine a partner's mark came to.</summary>
public enum MarkOutcome
{
    /// <summary>There was no mark to give.</summary>
    Nothing,
    /// <summary>The machine already carries it; nothing was written.</summary>
    AlreadyThere,
    /// <summary>Not written now; it waits in the current user's pending value.</summary>
    Pending,
    Written,
    Failed,
}
