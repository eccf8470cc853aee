namespace BellaLor.Protocol;

/// <summary>
/// One machine's hardware identity and WinSat scores.
/// </summary>
public sealed class MachineProfile
{
    // --- Identity strings ---------------------------------------------------------------

    /// <summary>OS product version.</summary>
    public string WindowsVersion { get; set; } = "";

    /// <summary>Processor architecture label.</summary>
    public string WindowsArch { get; set; } = "";

    /// <summary>Real processor architecture label.</summary>
    public string RealWindowsArch { get; set; } = "";

    /// <summary>Install language of the Windows build.</summary>
    public string WindowsBuildLanguage { get; set; } = "";

    /// <summary>Install language display name.</summary>
    public string WindowsLanguage { get; set; } = "";

    /// <summary>Logical processor count.</summary>
    public string ProcessorCount { get; set; } = "";

    /// <summary>Processor clock speed.</summary>
    public string ProcessorSpeed { get; set; } = "";

    /// <summary>Processor model name.</summary>
    public string ProcessorName { get; set; } = "";

    /// <summary>Vendor-reported processor identifier.</summary>
    public string ProcessorId { get; set; } = "";

    /// <summary>Processor vendor display name.</summary>
    public string ProcessorVendor { get; set; } = "";

    /// <summary>Installed RAM.</summary>
    public string RamSize { get; set; } = "";

    /// <summary>Dedicated video memory.</summary>
    public string VideoRamReal { get; set; } = "";

    /// <summary>Estimated video memory.</summary>
    public string VideoRamEstimated { get; set; } = "";

    /// <summary>DirectX version string.</summary>
    public string DirectX { get; set; } = "";

    /// <summary>Space on the drive holding the OS install.</summary>
    public string HddWindows { get; set; } = "";

    /// <summary>Drive that holds the OS install.</summary>
    public string HddName { get; set; } = "";

    /// <summary>
    /// Computer hardware id.
    /// </summary>
    public string Hcid { get; set; } = "";

    /// <summary>Locale region code.</summary>
    public string Country { get; set; } = "";

    /// <summary>First-connect timestamp.</summary>
    public string FirstConnect { get; set; } = "";

    /// <summary>Last-connect timestamp, empty unless provided.</summary>
    public string LastConnect { get; set; } = "";

    // --- Numeric values -------------------------------------------------------------------

    /// <summary>Major version of the running Windows build.</summary>
    public int OsMajorVersion { get; set; }

    /// <summary>Minor version of the running Windows build.</summary>
    public int OsMinorVersion { get; set; }

    /// <summary>Version info product-type code.</summary>
    public int ProductType { get; set; }

    /// <summary>Product suite mask.</summary>
    public int SuiteMask { get; set; }

    /// <summary>Windows build number.</summary>
    public int BuildNumber { get; set; }

    /// <summary>OS-install drive total capacity.</summary>
    public double HddMax { get; set; }

    /// <summary>OS-install drive usable capacity.</summary>
    public double HddSize { get; set; }

    /// <summary>Performance scores (<see cref="WinSatScore"/>), null until set.</summary>
    public WinSatScore? Rating { get; set; }
}

/// <summary>
/// The eight WinSat sub-scores.
/// </summary>
public sealed record WinSatScore(
    double SystemScore,
    double MemoryScore,
    double CpuScore,
    double CpuSubAggScore,
    double VideoEncodeScore,
    double GraphicsScore,
    double GamingScore,
    double DiskScore);
