using Microsoft.Win32;

namespace BellaLor.Updater;

/// <summary>The affiliate mark the installer left for this machine, sent with every check.</summary>
internal static class Affiliate
{
    /// <summary>
    /// HKLM's own-key value first, then the older root value, each in the 64-bit view before the
    /// 32-bit one; null on a PC nobody marked.
    /// </summary>
    internal static string? Current()
    {
        try
        {
            foreach (var (path, name) in new[] { (@"SOFTWARE\SolleTro\BellaLorNet", "Affiliate"), (@"SOFTWARE\SolleTro\BellaLor", "affiliate") })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(path);
                    if (key?.GetValue(name) is string mark && mark.Trim().Length > 0)
                        return mark.Trim();
                }
            }
        }
        catch (Exception)
        {
            // A registry that cannot be read is a mark not found, as for WindowsInstallerBusy.
        }
        return null;
    }
}
