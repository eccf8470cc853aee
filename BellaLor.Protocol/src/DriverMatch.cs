using System.Collections.Frozen;
using System.Globalization;

namespace BellaLor.Protocol;

/// <summary>
/// A candidate driver for a specific piece of attached hardware, from a parent
/// <c>&lt;Hardware&gt;</c> element.
/// </summary>
/// <remarks>
/// <para>
/// Field names refer to the server's vocabulary (<c>IDUPL</c> = upload ID,
/// <c>VID</c>/<c>PID</c> = vendor/product).
/// </para>
/// <para>
/// <b>Required properties:</b><br/>
/// <see cref="Hmd5" /> - the server's identity for this match.<br/>
/// </para>
/// </remarks>
public sealed record DriverMatch
{
    /// <summary>
    /// Server's identity for this match (<c>hmd5</c>).
    /// </summary>
    public required string Hmd5 { get; init; }
    /// <summary>The driver's device description (<c>Display</c>).</summary>
    public string DeviceDescription { get; init; } = "";
    /// <summary>The manufacturer name (<c>MFG</c>).</summary>
    public string Manufacturer { get; init; } = "";
    /// <summary>The Windows device class (<c>ClassDev</c>).</summary>
    public string DeviceClass { get; init; } = "";
    /// <summary>The PCI vendor ID (<c>VID</c>).</summary>
    public string Vendor { get; init; } = "";
    /// <summary>The PCI product ID (<c>PID</c>).</summary>
    public string Product { get; init; } = "";
    /// <summary>The driver version string (<c>Version</c>).</summary>
    public string Version { get; init; } = "";

    /// <summary>
    /// The driver date exactly as the server sent it (<c>DriverDate</c>),
    /// before any conversion. Use <see cref="DriverDate" /> for a parsed value.
    /// </summary>
    public string DriverDateRaw { get; init; } = "";
    /// <summary>The driver file's MD5 hash (<c>MD5FIS</c>).</summary>
    public string FileMd5 { get; init; } = "";
    /// <summary>The server's package ID.</summary>
    public long PackageId { get; init; }
    /// <summary>The driver file's CRC (<c>CRCFIS</c>).</summary>
    public string FileCrc { get; init; } = "";
    /// <summary>Whether the driver package is code-signed (<c>SIGN</c> == "Y").</summary>
    public bool IsSigned { get; init; }
    /// <summary>The driver's supported languages (<c>LB</c>).</summary>
    public string Languages { get; init; } = "";
    /// <summary>The target Windows OS string (<c>WinDrv</c>).</summary>
    public string WindowsDriver { get; init; } = "";
    /// <summary>The server's upload ID for this driver (<c>IDUPL</c>).</summary>
    public int UploadId { get; init; } = -1;
    /// <summary>The server's rank for how well this driver matched the hardware (<c>LF</c>).</summary>
    public int MatchedIdRank { get; init; } = -1;
    /// <summary>Server-side association id (<c>mid</c>).</summary>
    public string ServerMid { get; init; } = "";
    /// <summary>Server-side installed-driver id (<c>con</c>).</summary>
    public string ServerCon { get; init; } = "";
    /// <summary>This driver's aggregate reliability counters across all users (<c>I_O</c>–<c>D_E</c>).</summary>
    public ReliabilityStats Reliability { get; init; } = new();
    /// <summary>Whether a newer driver is known for this device (<c>BF</c> == "R").</summary>
    public bool UpdateAvailable { get; init; }

    /// <summary>
    /// <see cref="DriverDateRaw" /> parsed with a handful of common date shapes,
    /// or <see langword="null"/> if none match.
    /// </summary>
    public DateTime? DriverDate => DateTime.TryParseExact(DriverDateRaw, [
            "yyyy-MM-dd", "MM/dd/yyyy", "dd.MM.yyyy"
        ], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : null;
}
