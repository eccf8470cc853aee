namespace BellaLor.Protocol;

/// <summary>What redeeming a Pro key came to.</summary>
public sealed record RedeemResult(string? Problem, string Affiliate);
