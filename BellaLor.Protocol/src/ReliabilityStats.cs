namespace BellaLor.Protocol;

/// <summary>
/// One driver's aggregate reliability counters across the server's
/// observed users. All default to zero when the server does not send them.
/// </summary>
public sealed record ReliabilityStats
{
    /// <summary>Times anyone reported installing this driver successfully.</summary>
    public int InstallOk { get; init; }
    /// <summary>Times anyone reported installing this driver unsuccessfully.</summary>
    public int InstallBad { get; init; }
    /// <summary>Times anyone reported it as working correctly.</summary>
    public int ReportedOk { get; init; }
    /// <summary>Times anyone reported it as NOT working correctly.</summary>
    public int ReportedBad { get; init; }
    /// <summary>Times anyone reported it as a hardware-fault indicator.</summary>
    public int ReportedHardware { get; init; }
    /// <summary>The server's <c>D_O</c> counter.</summary>
    public int DmxOk { get; init; }
    /// <summary>The server's <c>D_B</c> counter.</summary>
    public int DmxBad { get; init; }
    /// <summary>The server's <c>D_E</c> counter.</summary>
    public int DmxError { get; init; }

    /// <summary>All install outcomes combined - gates <see cref="SuccessRate" />.</summary>
    public int TotalInstalls => InstallOk + InstallBad;

    /// <summary>InstallOk / TotalInstalls - or <see langword="null"/> below 5 data points.</summary>
    public double? SuccessRate => TotalInstalls < 5 ? null : (double)InstallOk / TotalInstalls;
}
