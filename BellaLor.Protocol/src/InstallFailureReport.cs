namespace BellaLor.Protocol;

/// <summary>
/// One failed driver install, as reported by a client. Every field is best-effort; an empty
/// string, zero or null means "unknown".
/// </summary>
public sealed record InstallFailureReport
{
    /// <summary>The package the client installed, or 0 if it could not be resolved.</summary>
    public long PackageId { get; init; }

    /// <summary>Hardware ID of the device the driver was being installed for.</summary>
    public string Hwid { get; init; } = "";

    /// <summary>Device name of the device the driver was being installed for.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>Manufacturer of the device.</summary>
    public string Manufacturer { get; init; } = "";

    /// <summary>Version currently running on the device (may be empty if unknown).</summary>
    public string InstalledVersion { get; init; } = "";

    /// <summary>Version the client was about to install.</summary>
    public string OfferedVersion { get; init; } = "";

    /// <summary>Error code, or null.</summary>
    public int? ErrorCode { get; init; }

    /// <summary>Human-readable sentence behind the code, when one was recorded.</summary>
    public string Message { get; init; } = "";

    /// <summary>Name of the <c>.inf</c> file.</summary>
    public string InfName { get; init; } = "";

    /// <summary>Further detail about the failure.</summary>
    public string Detail { get; init; } = "";

    /// <summary>The installer archive the client was working from.</summary>
    public string ArchiveName { get; init; } = "";

    /// <summary>
    /// Size of that archive in bytes, or 0 when unknown.
    /// </summary>
    public long ArchiveBytes { get; init; }

    /// <summary>Restore point created before installing, if any.</summary>
    public string RestorePoint { get; init; } = "";

    /// <summary>Tail of the session's application log.</summary>
    public string AppLogTail { get; init; } = "";

    /// <summary>The id of the computer.</summary>
    public string ComputerId { get; init; } = "";

    /// <summary>Windows build, major and minor, and the processor architecture.</summary>
    public int OsBuild { get; init; }

    /// <summary>
    /// Major Windows version; 0 means it was not captured.
    /// </summary>
    public int OsMajor { get; init; }

    /// <summary>
    /// Minor Windows version; 0 means it was not captured.
    /// </summary>
    public int OsMinor { get; init; }

    /// <summary>
    /// Processor architecture label as the client reported it, empty when unknown.
    /// </summary>
    public string Architecture { get; init; } = "";

    /// <summary>The client's own version, so a report ties back to one build.</summary>
    public string ClientVersion { get; init; } = "";
}
