using BellaLor.Protocol;

namespace BellaLor.App;

/// <summary>The Configuration Manager problem codes the rows read.</summary>
internal static class ConfigurationManager
{
    /// <summary>CM_PROB_DISABLED (22): the device is disabled in Device Manager.</summary>
    public const long CmProbDisabled = ScannedDevice.Disabled;
}
