using System.Reflection;

namespace BellaLor.Core;

/// <summary>The version of the program that is running: the entry assembly's, or this one's when there is none.</summary>
public static class BuildInfo
{
    private static readonly Version Own =
        (Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly).GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>All four parts, e.g. <c>1.4.2.310</c>.</summary>
    public static string Version => Own.ToString();

    /// <summary>Major, minor and build, e.g. <c>1.4.2</c> - what the servers are told.</summary>
    public static string ShortVersion => Own.ToString(3);
}
