namespace BellaLor.Protocol;

/// <summary>
/// The store's current version of one package.
/// </summary>
public sealed record ReleaseOnOffer
{
	public string Version { get; init; } = "";

	public string FileName { get; init; } = "";

	public string Sha256 { get; init; } = "";

	public long SizeBytes { get; init; }

	/// <summary>
	/// Left without a default, unlike the strings above, so it is null unless set.
	/// </summary>
	public string Notes { get; init; }

	public bool AheadOfTheRamp { get; init; }
}
