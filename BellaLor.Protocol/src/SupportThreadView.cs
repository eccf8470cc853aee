namespace BellaLor.Protocol;

/// <summary>One support thread as the server tells it now.</summary>
public sealed class SupportThreadView
{
    public string Id { get; init; } = "";
    public string Subject { get; init; } = "";
    public SupportState State { get; init; }
    public DateTime UpdatedUtc { get; init; }
    /// <summary>The messages of the thread, oldest first.</summary>
    public IReadOnlyList<string> Messages { get; init; } = [];
}
