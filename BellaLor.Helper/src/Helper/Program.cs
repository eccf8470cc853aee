using System.Globalization;
using System.Security;
using BellaLor.Elevation;
using Microsoft.Win32;

namespace BellaLor.Helper;

/// <summary>The elevated helper's start: the app runs it as
/// <c>BellaLor.Helper.exe serve &lt;user SID&gt; --lang=&lt;culture&gt;</c> and talks to it through
/// <see cref="BrokerServer"/>.</summary>
static partial class Program
{
    /// <summary>The exit code for a start the helper refuses: wrong mode, missing or bad arguments.</summary>
    const int BadArguments = 2;

    /// <summary>The machine-wide key <c>MachineIdentity.Mark</c> reads the affiliate from (64-bit view first).</summary>
    const string OwnKey = @"SOFTWARE\SolleTro\BellaLorNet";

    internal static int Main(string[] args)
    {
        if (args.Length is < 2 or > 3 || args[0] != "serve")
            return Refuse("usage: BellaLor.Helper serve <user SID> [--lang=<culture>]");

        var userSid = args[1];
        // The SID names the pipe and goes into its access list, so a string that is not a SID
        // ends the start here rather than at the first connection.
        if (!IsSid(userSid))
            return Refuse($"not a SID: {userSid}");

        if (args.Length == 3)
        {
            if (!args[2].StartsWith("--lang=", StringComparison.Ordinal))
                return Refuse($"unknown argument: {args[2]}");
            try
            {
                // The helper localizes its own answers in the app's language.
                var culture = CultureInfo.GetCultureInfo(args[2]["--lang=".Length..]);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentUICulture = culture;
            }
            catch (CultureNotFoundException)
            {
                return Refuse($"unknown culture: {args[2]}");
            }
        }

        return BrokerServer.Run(userSid);
    }

    /// <summary>The string form of a SID, as <see cref="System.Security.Principal.SecurityIdentifier"/> reads it:
    /// <c>S-1-</c>, a 48-bit identifier authority, then at most 15 32-bit sub-authorities.</summary>
    static bool IsSid(string value)
    {
        var parts = value.Split('-');
        return parts.Length is >= 3 and <= 18
            && parts[0] is "S" or "s" && parts[1] == "1"
            && ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var authority) && authority < 1UL << 48
            && parts.Skip(3).All(part => uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    static int Refuse(string reason)
    {
        Console.Error.WriteLine(reason);
        return BadArguments;
    }

    /// <summary>Writes the partner's mark machine-wide, where <c>MachineIdentity.Mark</c> reads it first.</summary>
    internal static BrokerResponse SetAffiliateForBroker(string affiliate)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.CreateSubKey(OwnKey);
            key.SetValue("Affiliate", affiliate, RegistryValueKind.String);
            return new BrokerResponse { Status = BrokerStatus.Ok, Message = "written" };
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            // PartnerMark logs the message and keeps the mark pending for a retry.
            return new BrokerResponse { Status = BrokerStatus.Failed, Message = e.Message };
        }
    }
}
