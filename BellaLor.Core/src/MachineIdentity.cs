using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
namespace BellaLor.Core;

/// <summary>The two identifiers COMPUTER_ID (30 random characters) and HARDWARE_ID ("#" followed by 32 hex characters).
/// <c>rnd3</c>/<c>rnd4</c> are the installer's names for them.</summary>
[SupportedOSPlatform("windows")]
public static class MachineIdentity
{
    /// <summary>
    /// Read in both the 32-bit and 64-bit HKLM views; the first non-empty string wins.
    /// </summary>
    private const string SettingsKey = @"SOFTWARE\SolleTro\BellaLor\Settings";
    /// <summary>
    /// Used for the affiliate value and MachineId in HKLM and for the per-user minted pair in HKCU,
    /// under the same path.
    /// </summary>
    private const string OwnKey = @"SOFTWARE\SolleTro\BellaLorNet";

    /// <summary>The computer id the installer wrote (rnd3), read from the 32-bit settings view first.</summary>
    public static string? ComputerId => ReadSetting("rnd3");

    /// <summary>The serial the installer recorded (rnd4).</summary>
    public static string? FirstSerial => ReadSetting("rnd4");

    /// <summary>rnd4: "#" + a 32-hex MD5. Lives under the Settings key, not the app key.</summary>
    public static string? HardwareId => FirstSerial;

    /// <summary>The affiliate mark: the own key's value first, the root value after; nothing found is an empty string.</summary>
    public static string Affiliate => OwnAffiliate ?? ReadRoot("affiliate") ?? "";

    /// <summary>The affiliate mark a quote request goes out under: null on a PC nobody marked.</summary>
    public static string? Mark
    {
        get
        {
            var mark = Affiliate.Trim();
            return mark.Length > 0 ? mark : null;
        }
    }

    // The affiliate value under the own key, 64-bit view first, then 32-bit.
    private static string? OwnAffiliate
    {
        get
        {
            // Unlike ReadSetting and ReadRoot, the 64-bit view comes first here, and a denied or
            // unreadable view is skipped rather than thrown.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(OwnKey);
                    // A value that is only whitespace counts as absent, so the root value can
                    // still win.
                    if (key?.GetValue("Affiliate") is string mark && mark.Trim().Length > 0)
                        return mark.Trim();
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            }
            return null;
        }
    }

    /// <summary>A root named value, read from the 32-bit view first, then the 64-bit one.</summary>
    private static string? ReadRoot(string name)
    {
        // No catch here: a security or IO failure while opening the key reaches the caller of
        // Affiliate.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\SolleTro\BellaLor");
            if (key?.GetValue(name) is string { Length: > 0 } value)
                return value;
        }
        return null;
    }

    /// <summary>The installer's computer id is present.</summary>
    public static bool IsInstalled => ComputerId != null;

    /// <summary>The computer id, the installer's or the one minted for this user.</summary>
    public static string StableComputerId => GetOrCreate().ComputerId;

    /// <summary>COMPUTER_ID and HARDWARE_ID: the installer's pair when both are there, otherwise the pair kept for this user,
    /// minted once and stored under the own key.</summary>
    public static (string ComputerId, string HardwareId) GetOrCreate()
    {
        var computerId = ComputerId;
        var hardwareId = HardwareId;
        // Both halves must come from the installer; with only one present, the per-user pair is
        // used instead so that the two ids always stay a matched set.
        if (computerId != null && hardwareId != null)
            return (computerId, hardwareId);   // the installer's pair: never re-minted

        // CreateSubKey makes the HKCU key on first use, so the minted pair can be written back and
        // reused on the next run.
        using var key = Registry.CurrentUser.CreateSubKey(OwnKey);
        var fromKey1 = key?.GetValue("rnd3") as string;
        var fromKey2 = key?.GetValue("rnd4") as string;
        if (!string.IsNullOrEmpty(fromKey1) && !string.IsNullOrEmpty(fromKey2))
            return (fromKey1, fromKey2);

        // A half that is already stored is kept and only the missing half is minted, so an
        // existing id never changes.
        var minted1 = fromKey1 is { Length: > 0 } ? fromKey1 : NewComputerId();
        var minted2 = fromKey2 is { Length: > 0 } ? fromKey2 : NewHardwareId();
        // Both values are written even when one was already there. After this, a later call
        // returns early at the check above.
        key?.SetValue("rnd3", minted1);
        key?.SetValue("rnd4", minted2);
        return (minted1, minted2);
    }

    private static string NewComputerId()
    {
        // 36 symbols over 30 positions gives 36^30 possible ids. GetInt32 draws without modulo
        // bias.
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var chars = new char[30];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Letters[RandomNumberGenerator.GetInt32(Letters.Length)];
        return new string(chars);
    }

    /// <summary>MD5 over the motherboard serial, motherboard model, CPU id and system UUID that WMI gives, joined with '#'.</summary>
    private static string NewHardwareId()
    {
        var query = new List<string>
        {
            WmiFirst("Win32_BaseBoard", "SerialNumber"),
            WmiFirst("Win32_BaseBoard", "Product"),
            WmiFirst("Win32_Processor", "ProcessorId"),
            WmiFirst("Win32_ComputerSystemProduct", "UUID"),
        };
        // Empty WMI answers are dropped before joining. A board with no serial therefore hashes
        // "Product#ProcessorId#UUID" rather than leaving an empty slot.
        var input = string.Join('#', query.Where(p => p.Length > 0));
        // WMI said nothing: a GUID stands in so the digest is not the same on every such machine.
        if (input.Length == 0)
            input = Guid.NewGuid().ToString();
        // MD5 gives 16 bytes, which become 32 hex characters after the "#", matching the
        // HARDWARE_ID format.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return "#" + Convert.ToHexString(hash).ToUpperInvariant();
    }

    private static string WmiFirst(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className);
            using var results = searcher.Get();
            // Only the first instance with a non-blank value counts; on a multi-CPU machine that
            // is the first processor WMI lists.
            foreach (ManagementObject instance in results)
            {
                // Every enumerated ManagementObject is disposed, including ones skipped for a
                // blank value.
                using (instance)
                {
                    var text = instance[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text.Trim();
                }
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        // WMI not usable on this machine: the property counts as missing.
        catch (Exception e) when (e is TypeInitializationException or System.Reflection.TargetInvocationException
            or DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException
            or System.Runtime.InteropServices.COMException) { }
        return "";
    }

    private static string? ReadSetting(string name)
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey(SettingsKey);
            if (key?.GetValue(name) is string { Length: > 0 } value)
                return value;
        }
        return null;
    }

    /// <summary>True when a machine-wide id is recorded under the own key.</summary>
    public static bool IsKnownMachineWide() => MachineWideId != null;

    /// <summary>The machine-wide id recorded under the own key in HKLM, or null.</summary>
    public static string? MachineWideId
    {
        get
        {
            try
            {
                // This reads only the default registry view of the running process, not both
                // views.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolleTro\BellaLorNet");
                var v = key?.GetValue("MachineId") as string;
                return v is { Length: > 0 } ? v : null;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
        }
    }
}
