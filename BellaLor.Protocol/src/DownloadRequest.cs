namespace BellaLor.Protocol;

public sealed record DownloadRequest
{

	public required DownloadStatus Status { get; init; }

	/// <summary>
	/// the package the request is for
	/// </summary>
	public DriverPackage? Package { get; init; }

	/// <summary>
	/// Defaults to empty rather than null when no message is set.
	/// </summary>
	public string Message { get; init; } = "";
}
