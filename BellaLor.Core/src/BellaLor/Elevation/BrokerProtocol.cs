/*
 * Defines immutable records for a broker request, made of a verb plus optional fields, and for a
 * system restore point entry.
 */
namespace BellaLor.Elevation;

public sealed record BrokerRequest
{
	public BrokerVerb Verb { get; init; }

	public string? Description { get; init; }

	public string? ArchivePath { get; init; }

	public string? Hwid { get; init; }

	public long PackageId { get; init; }

	public string? InstallerPath { get; init; }

	public int WaitForProcessId { get; init; }

	public string? RelaunchPath { get; init; }

	public string? Affiliate { get; init; }

	/// <summary>
	/// Record equality compares this list by reference, so two requests with equal IDs in separate
	/// lists are unequal.
	/// </summary>
	public IReadOnlyList<string>? InstanceIds { get; init; }

	public string? CurrentVersion { get; init; }

	public string? TargetVersion { get; init; }
}
/// <summary>
/// CreatedUtc is nullable, so an entry can exist without a creation time.
/// </summary>
public sealed record SystemRestorePoint(long Sequence, string Description, DateTime? CreatedUtc, int Type);
