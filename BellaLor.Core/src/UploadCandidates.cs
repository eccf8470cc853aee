using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>Which scanned devices have a driver worth offering to the collection server.</summary>
public static class UploadCandidates
{
    /// <summary>
    /// The devices running a driver that is not Windows' own, installed from an INF and carrying a version: what the
    /// driver store holds a package for that the catalogue may not have.
    /// </summary>
    public static IReadOnlyList<ScannedDevice> From(IReadOnlyList<ScannedDevice> devices) =>
        devices.Where(d => !d.IsStandardDriver && d.InfPath.Length > 0 && d.DriverVersion.Length > 0).ToList();
}
