namespace BellaLor.Protocol;

/// <summary>One device's row for the device picker.</summary>
public sealed class ScannedDevice
{
    /// <summary>Device problem code: Windows has no driver installed for it.</summary>
    public const long NoDriverInstalled = 28;

    /// <summary>Device problem code: disabled in Device Manager.</summary>
    public const long Disabled = 0x0016;

    public long ConfigFlags { get; set; }
    public long Status { get; set; }
    /// <summary>
    /// Holds a problem code such as NoDriverInstalled (28) or Disabled (0x0016, which is decimal
    /// 22).
    /// </summary>
    public long Problem { get; set; }
    public string Connection { get; set; } = "";
    public string DevType { get; set; } = "";
    public long LeftoverProblem { get; set; }

    /// <summary>
    /// Derived, not stored, so it follows Problem and is true only while Problem is exactly 28.
    /// </summary>
    public bool HasNoDriver => Problem == NoDriverInstalled;
    public bool IsStandardDriver { get; set; }
    public bool IsUnknown { get; set; }
    public bool InUseNow { get; set; }
    public bool IsHidden { get; set; }
    public bool IsPhantom { get; set; }
    public bool IsDuplicate { get; set; }

    public string Description { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string ClassDescription { get; set; } = "";
    public string ClassDev { get; set; } = "";
    public string DriverDate { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public string Vid { get; set; } = "";
    public string Pid { get; set; } = "";
    public string Rev { get; set; } = "";
    public string HardwareIdZero { get; set; } = "";

    /// <summary>Every hardware ID of the device.</summary>
    public IReadOnlyList<string> HardwareIds { get; set; } = [];

    /// <summary>The device's compatible IDs.</summary>
    public IReadOnlyList<string> CompatibleIds { get; set; } = [];

    public string SubmissionType { get; set; } = "";

    /// <summary>The device key. Derived from <see cref="HardwareIds"/> and
    /// <see cref="CompatibleIds"/> unless it was assigned.</summary>
    private string? _hmd5;

    public string Hmd5
    {
        // Computed on first read and then cached, so changing HardwareIds or CompatibleIds
        // afterwards does not refresh it. An assigned value takes the place of the derived one.
        get => _hmd5 ??= HardwareIdentity.ComputeHmd5(HardwareIds, CompatibleIds);
        set => _hmd5 = value;
    }

    public string InfPath { get; set; } = "";
    public string Provider { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    public string MatchingDeviceId { get; set; } = "";

    /// <summary>The device's PnP instance path.</summary>
    public string InstanceId { get; set; } = "";
}
