namespace BellaLor.Elevation;

/// <summary>
/// Whether System Protection (restore points) is turned on for the system drive. Travels on the pipe as a number;
/// <see cref="Unknown"/> is zero, so a reply that never set it reads as unknown.
/// </summary>
public enum SystemProtection
{
    Unknown,
    On,
    Off,
}
