namespace BellaLor.Protocol;

/// <summary>
/// One downloadable package returned by the update server.
/// </summary>
public sealed record DriverPackage
{
	/// <summary>Driver/package name.</summary>
	public string Name { get; init; } = "";

	/// <summary>Package version string.</summary>
	public string Version { get; init; } = "";

	/// <summary>Manufacturer name.</summary>
	public string Manufacturer { get; init; } = "";

	/// <summary>MD5 of the package contents.</summary>
	public string ContentMd5 { get; init; } = "";

	/// <summary>Download URL.</summary>
	public string Url { get; init; } = "";

	/// <summary>Package-specific parameters.</summary>
	public string Param { get; init; } = "";

	/// <summary>Package size in bytes.</summary>
	public long FileSize { get; init; }

	/// <summary>Server package identifier.</summary>
	public string PackageId { get; init; } = "";

	/// <summary>Driver date, <c>yyyy-MM-dd</c>.</summary>
	public string DriverDate { get; init; } = "";

	/// <summary>OS version the update targets.</summary>
	public string WindowsVersion { get; init; } = "";

	/// <summary>OS architecture the update targets.</summary>
	public string WindowsArch { get; init; } = "";

	/// <summary>True when the server offered this package from a CDN source.</summary>
	public bool FromCdn { get; init; }

	/// <summary>Per-file CRCs for the extracted package.</summary>
	public IReadOnlyList<string> FileCrcs { get; init; } = [];

	/// <summary>True when the record has a download URL and at least one file CRC.</summary>
	public bool IsUsable => Url.Length > 0 && FileCrcs.Count > 0;
}
