namespace BellaLor.Core;

/// <summary>One row in the local intent ledger: a driver package whose install outcome is still being observed.</summary>
public sealed class PendingInstall
{
    public long PackageId { get; set; }
    public string Hmd5 { get; set; } = "";
    public string Hwid { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime InstalledAtUtc { get; set; }
    public string ExpectedVersion { get; set; } = "";
    public string PreviousVersion { get; set; } = "";
    public DateTime BootTimeAtInstallUtc { get; set; }
    public bool RebootRequired { get; set; }
    /// <summary>
    /// True when the device had no driver before; PreviousVersion is then empty.
    /// </summary>
    public bool NoDriverBefore { get; set; }
}
