using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>
/// What is actually on disk, as of the failure — read from the directory rather than
/// assumed, and written to the log in full.
///
/// It is written at most once per process, when a part of the program fails because
/// something it needed could not be loaded.
///
/// Everything in here is defensive for the same reason: it runs in the worst moment the
/// installation has, when more of it is missing than usual.
/// </summary>
public static class InstallationInventory
{
    // Chosen so that nothing about writing the inventory can be the thing that fails.
    // Ceilings, not throttles: a normal installation never comes near either one.
    private const int MaxFilesListed = 120;
    /// <summary>
    /// Checked only between file lines, so the text can pass this by one full line before the
    /// cut-off takes effect.
    /// </summary>
    private const int MaxChars = 4096;

    // Once per process: the same failure can be raised again within milliseconds.
    private static int _written;

    private const string DefaultFolder = @"C:\Program Files\BellaLor.Net";

    /// <summary>
    /// Whether an exception means "an assembly could not be loaded", and which one.
    ///
    /// FileNotFoundException, FileLoadException and BadImageFormatException all carry
    /// the name in FileName. The inner exceptions are searched as well. An exception
    /// without a name is not reported, because inventing a name here would put a false
    /// line into the log exactly when assemblies are what is failing.
    /// </summary>
    public static bool LooksLikeAnAssemblyThatWouldNotLoad(Exception ex, out string assembly)
    {
        // Walks the whole InnerException chain, so a load failure that is wrapped, for example in
        // a TargetInvocationException or a TypeInitializationException, is still recognised. The
        // first exception that has a name is the one reported.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            string? named = cur switch
            {
                FileNotFoundException f => f.FileName,
                FileLoadException f => f.FileName,
                BadImageFormatException f => f.FileName,
                _ => null,
            };
            // A null, empty or blank FileName does not count, and the search goes on to the next
            // inner exception.
            if (!string.IsNullOrWhiteSpace(named)) { assembly = named!; return true; }
        }
        // The out value is never null, even when the answer is false.
        assembly = string.Empty;
        return false;
    }

    /// <summary>
    /// ReportMissing, but only when the failure is a missing assembly, naming the file
    /// that failed to load.
    /// </summary>
    public static bool ReportIfAssemblyMissing(LogArea area, Exception ex)
        => LooksLikeAnAssemblyThatWouldNotLoad(ex, out var assembly) && ReportMissing(area, $"an assembly could not be loaded: {assembly}", assembly);

    /// <summary>Writes a reason plus the inventory to the log, once per process.</summary>
    public static bool ReportMissing(LogArea area, string reason, string? expected = null)
    {
        // The flag is set before anything is written, so it is spent even if writing then fails. A
        // second failure after a failed write logs nothing.
        if (Interlocked.Exchange(ref _written, 1) != 0) return false;
        try
        {
            AppLog.Error(area, $"{reason} - the installation folder is listed below");
            AppLog.Error(area, Describe(expected));
            return true;
        }
        catch (Exception writeEx)
        {
            // The inventory must never be the thing that fails.
            try { AppLog.Warn(area, $"could not list the installation folder: {writeEx.Message}"); } catch { }
            // False here means the inventory was not logged, but the once-per-process flag stays
            // set.
            return false;
        }
    }

    // The files a complete installation consists of.
    private static readonly string[] MustBePresent =
    [
        "BellaLor.exe", "BellaLor.Helper.exe",
        "BellaLor.Parser.dll", "BellaLor.Core.dll",
    ];

    /// <summary>
    /// The members of MustBePresent that are not in this directory.
    ///
    /// A probe, not a listing: it says which file is gone, and a folder path that cannot
    /// be used answers with no missing files.
    /// </summary>
    public static string[] MissingFrom(string folder)
    {
        try
        {
            // Names are checked with File.Exists, which answers false for an unreadable or missing
            // folder rather than throwing. A bad folder path therefore reports every file as
            // missing, unless Path.Combine throws first.
            return MustBePresent.Where(name => !File.Exists(Path.Combine(folder, name))).ToArray();
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            // An empty result is the same answer as a complete installation, so callers cannot
            // tell the two apart.
            return [];
        }
    }

    /// <summary>The members of MustBePresent that are not in the folder this process runs from.</summary>
    public static string[] Missing() => MissingFrom(AppContext.BaseDirectory);

    // The folder the installer recorded in the registry, or null when there is no record.
    private static string? InstalledFolder()
    {
        // Checks the 32-bit view first, so a value there wins over the 64-bit one. The 64-bit view
        // is reached only when the 32-bit one has no usable value.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hklm.OpenSubKey(@"SOFTWARE\SolleTro\BellaLorNet");
            // A value that is not a string, or is only whitespace, counts as no record.
            // Surrounding spaces are removed before the value is returned.
            if (key?.GetValue("InstallFolder") is string f && f.Trim().Length > 0) return f.Trim();
        }
        return null;
    }

    /// <summary>
    /// Whether this program runs from the default folder, and how many files that folder
    /// holds (-1 when it could not be read). Decided once per process.
    /// </summary>
    public static (string Placement, int Files) Placement() => Placed.Value;

    /// <summary>
    /// Runs at most once, through Placed. Any failure leaves "elsewhere" and -1, and that pair is
    /// what every later call gets.
    /// </summary>
    private static (string Placement, int Files) ReadPlacement()
    {
        string placement = "elsewhere";
        int files = -1;
        try
        {
            var here = AppContext.BaseDirectory;
            // The trailing separator is removed before comparing, because BaseDirectory normally
            // ends in one and DefaultFolder does not.
            if (string.Equals(here.TrimEnd('\\', '/'), DefaultFolder, StringComparison.OrdinalIgnoreCase))
                placement = "default";
            files = new DirectoryInfo(here).GetFiles("*", SearchOption.TopDirectoryOnly).Length;
        }
        catch { /* the line must never be the thing that fails */ }
        return (placement, files);
    }

    public static string Describe(string? expected = null)
    {
        var b = new StringBuilder();
        var dir = AppContext.BaseDirectory;
        b.Append("installation: ").Append(dir).AppendLine();
        b.Append("version     : ").Append(BuildInfo.Version).AppendLine();
        if (!string.IsNullOrWhiteSpace(expected)) b.Append("looking for : ").Append(expected).AppendLine();

        FileInfo[] files;
        // If the folder cannot be listed, the header lines are still logged, and nothing after
        // this point is attempted.
        try { files = new DirectoryInfo(dir).GetFiles("*", SearchOption.TopDirectoryOnly); }
        catch (Exception ex)
        {
            b.Append("unreadable  : ").Append(ex.GetType().Name).Append(" - ").Append(ex.Message);
            return b.ToString();
        }

        // Windows file names ignore case, so a file present as "bellalor.exe" still counts as
        // BellaLor.exe.
        var present = new HashSet<string>(files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        var missing = MustBePresent.Where(name => !present.Contains(name)).ToArray();
        b.Append("missing     : ").AppendLine(missing.Length == 0
            ? "none of the required files - whatever failed, it was present"
            : string.Join(", ", missing));

        b.Append("files       : ").Append(files.Length).Append(", ")
         .Append(files.Sum(f => f.Length) / 1024).AppendLine(" KB total");

        // "Rewritten while this session was running" means the directory's or a file's
        // write time falls inside the process's own lifetime.
        try
        {
            // StartTime is local time, and it is converted so it compares directly with the UTC
            // write times.
            var started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            var folder = new DirectoryInfo(dir).LastWriteTimeUtc;
            var newest = files.Length == 0 ? (DateTime?)null : files.Max(f => f.LastWriteTimeUtc);
            b.Append("session     : began ").Append(started.ToString("yyyy-MM-dd HH:mm:ss")).AppendLine("Z");
            b.Append("installer   : folder written ").Append(folder.ToString("yyyy-MM-dd HH:mm:ss")).Append('Z');
            if (newest is DateTime n) b.Append(", newest file ").Append(n.ToString("yyyy-MM-dd HH:mm:ss")).Append('Z');
            // The one-second margin keeps a file written in the same second the process started
            // from counting as a rewrite.
            bool after = folder > started.AddSeconds(1) || (newest is DateTime m && m > started.AddSeconds(1));
            b.AppendLine(after ? " - REWRITTEN WHILE THIS SESSION WAS RUNNING" : " - unchanged since this session began");
        }
        catch (Exception te) { b.Append("installer   : could not be timed - ").AppendLine(te.GetType().Name); }

        // Whether this copy is the one the registry records as installed.
        try
        {
            var installed = InstalledFolder();
            // A missing registry record and an empty value produce the same line.
            if (installed is null) b.AppendLine("installed at: no record in HKLM - NOT INSTALLED BY OUR MSI");
            else
            {
                // Both paths lose their trailing separators, so "C:\X\" and "C:\X" compare as
                // equal.
                var mine = dir.TrimEnd('\\', '/');
                var theirs = installed.TrimEnd('\\', '/');
                b.Append("installed at: ").Append(installed)
                 .AppendLine(string.Equals(mine, theirs, StringComparison.OrdinalIgnoreCase)
                     ? " - MATCHES"
                     : " - RUNNING ELSEWHERE");
            }
        }
        catch (Exception ex) { b.Append("installed at: could not be read - ").AppendLine(ex.GetType().Name); }

        int shown = 0;
        // Files whose names begin with BellaLor come first, then the newest, then by name. This
        // keeps the product's own files inside the cap.
        foreach (var f in files.OrderByDescending(f => f.Name.StartsWith("BellaLor", StringComparison.OrdinalIgnoreCase))
                               .ThenByDescending(f => f.LastWriteTimeUtc).ThenBy(f => f.Name))
        {
            // Stop at whichever limit arrives first, and say that it did rather than
            // letting the last line trail off mid-file.
            if (shown >= MaxFilesListed || b.Length >= MaxChars)
            {
                // This count is what is left of the whole folder, not of the characters. For
                // example, with 150 files and 120 shown, the line reads "... and 30 more".
                b.Append("  ... and ").Append(files.Length - shown).AppendLine(" more");
                break;
            }
            // Name and size are padded into fixed columns. Longer names push the columns out
            // rather than being cut.
            b.Append("  ").Append(f.Name.PadRight(44)).Append(f.Length.ToString().PadLeft(10))
             .Append("  ").Append(f.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm")).Append("  ").AppendLine(TryVersionOf(f.FullName));
            shown++;
        }

        // The flag is static and never reset, so once it is set this line appears in every later
        // Describe call in the process.
        if (_versionsUnavailable)
            b.AppendLine("versions    : could not be read - the type that reads them would not load, which is itself part of the fault");
        return b.ToString();
    }

    // Once the type that reads versions could not be loaded, asking again is pointless.
    // A missing version still leaves the inventory: name, size and time are unaffected.
    private static bool _versionsUnavailable;

    private static string TryVersionOf(string path)
    {
        if (_versionsUnavailable) return string.Empty;
        try { return VersionOf(path); }
        catch (Exception ex)
        {
            // Only load-type failures turn version reading off. An unreadable single file just
            // gets a blank version, and the next file is still tried.
            if (ex is FileNotFoundException { FileName: not null }
                or FileLoadException { FileName: not null }
                or BadImageFormatException { FileName: not null }
                or TypeLoadException)
                _versionsUnavailable = true;
            return string.Empty;
        }
    }

    // Kept in its own non-inlined frame so that a load failure is raised here and not
    // in the enumeration that calls it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string VersionOf(string path)
        => FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty;

    /// <summary>
    /// ExecutionAndPublication means ReadPlacement runs only once, even when threads race to call
    /// it, and every caller sees the same tuple.
    /// </summary>
    private static readonly Lazy<(string, int)> Placed = new(ReadPlacement, LazyThreadSafetyMode.ExecutionAndPublication);
}
