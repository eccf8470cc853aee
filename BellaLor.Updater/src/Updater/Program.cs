using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BellaLor.Updating;

namespace BellaLor.Updater;

/// <summary>
/// The updater's start. It runs until it is stopped. It checks once when it starts and again for
/// each check request from the app, and keeps updater.json current all the while.
///
/// A check asks the server what should go on this machine and brings it down into the updates
/// folder, where it counts as staged only once its size and SHA-256 match the release. What is
/// staged is installed once the app is not busy, and the outcome is reported once.
/// </summary>
internal sealed class Program
{
    // How often the updater looks for a check request; the app redraws its update line as often.
    private static readonly TimeSpan Look = TimeSpan.FromSeconds(5);

    // updater.json is rewritten at least this often, so the app never finds it stale. Its AtUtc is
    // the time of the last answer: only an answer may stand at or after a check request.
    private static readonly TimeSpan Beat = UpdateState.Fresh / 2;

    private readonly Api _api;
    private readonly string _updates;
    private readonly Func<UpdaterSnapshot, bool> _write;
    private readonly object _gate = new();

    // The release that passed its checks, and the version it replaces.
    private Api.Release? _staged;
    private string _from = "";

    // The first look checks unasked, once a version is known; after that, only a check request does.
    private bool _first = true;
    private DateTime _writtenUtc;

    /// <summary>What updater.json says now.</summary>
    internal UpdaterSnapshot Now { get; private set; }

    internal Program(Api api, string updates, Func<UpdaterSnapshot, bool> write, UpdaterSnapshot? last)
    {
        _api = api;
        _updates = updates;
        _write = write;
        // A former run's failures, installed version and last answer carry over. What it staged
        // counts again only once a check has found it whole.
        Now = (last ?? new UpdaterSnapshot("", "", default)) with { Doing = "started", StagedVersion = "" };
    }

    private static async Task<int> Main()
    {
        try
        {
            Log.Begin();
            var api = new Api();
            await SendFormerCrashAsync(api, Log.CrashFile, MachineId());

            var run = new Program(api, UpdatePaths.Updates, UpdateState.WriteUpdater, UpdateState.ReadUpdater());
            run.Write(run.Now);
            Log.Say("started");

            while (true)
            {
                await run.LookAsync(MachineId());
                await Task.Delay(Look);
            }
        }
        catch (Exception e)
        {
            Log.Crashed(e);
            return 1;
        }
    }

    /// <summary>One look: a check when one is due, an install when one is staged, and the beat.</summary>
    internal async Task LookAsync(string machineId)
    {
        var request = UpdateState.TakeCheckRequest();
        var version = request?.AppVersion ?? UpdateState.ReadApp()?.Version ?? Now.InstalledVersion;
        if ((_first || request is not null) && !string.IsNullOrEmpty(version))
        {
            await CheckAsync(version, machineId);
            _first = false;
        }
        else if (request is not null)
            Log.Say("a check was asked for with no version to ask about");

        await InstallWhenFreeAsync(machineId);

        if (DateTime.UtcNow - _writtenUtc >= Beat)
            KeepFresh();
    }

    /// <summary>The machine id the app hands over; empty until it has.</summary>
    private static string MachineId()
    {
        try
        {
            return File.Exists(UpdatePaths.IdHandover) ? File.ReadAllText(UpdatePaths.IdHandover).Trim() : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>Asks what should go on this machine, and stages it when there is something.</summary>
    internal async Task CheckAsync(string version, string machineId)
    {
        Log.Say($"checking {version}");
        Write(Now with { Doing = "checking" });

        var answer = await _api.CheckAsync(version, machineId);
        if (answer is null)
        {
            Failed("could not check");
            return;
        }

        if (answer.Update is not { } release)
        {
            Log.Say($"{version} is current");
            _staged = null;
            Write(Now with { Doing = "up to date", StagedVersion = "", ConsecutiveFailures = 0, AtUtc = DateTime.UtcNow });
            return;
        }

        _from = version;
        await StageAsync(release);
    }

    /// <summary>
    /// Brings the release down, resuming what a former run left, and stages it once its size
    /// and SHA-256 match. A file that does not match is deleted.
    /// </summary>
    private async Task StageAsync(Api.Release release)
    {
        _staged = null;
        var path = Path.Combine(_updates, release.FileName);

        // A file a former run finished needs no second download.
        if (!Matches(path, release))
        {
            Log.Say($"downloading {release.FileName} ({release.Version})");
            Write(Now with { Doing = $"downloading {release.Version}", StagedVersion = "", AtUtc = DateTime.UtcNow });
            Directory.CreateDirectory(_updates);

            Api.Fetched fetched;
            // A download can outlast the app's trust in updater.json, so it is rewritten meanwhile.
            using (new Timer(_ => KeepFresh(), null, Beat, Beat))
                fetched = await _api.DownloadAsync(release.FileName, path, release.SizeBytes);

            if (fetched.Failure is { } failure)
            {
                Failed("download failed: " + failure);
                return;
            }

            if (!Matches(path, release))
            {
                Discard(path);
                Failed($"download failed: {release.FileName} does not match its size and SHA-256");
                return;
            }
            if (fetched.Note.Length > 0)
                Log.Say(fetched.Note);
        }

        Log.Say($"staged {release.Version}");
        _staged = release;
        Write(Now with { Doing = "staged", StagedVersion = release.Version, ConsecutiveFailures = 0, AtUtc = DateTime.UtcNow });
    }

    private static bool Matches(string path, Api.Release release)
    {
        try
        {
            if (!File.Exists(path) || release.SizeBytes > 0 && new FileInfo(path).Length != release.SizeBytes)
                return false;
            using var file = File.OpenRead(path);
            return string.Equals(Convert.ToHexString(SHA256.HashData(file)), release.Sha256,
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Installs what is staged once nothing stands in the way. An updater payload replaces the
    /// working copy at once. The app's MSI waits while the app is busy or another install is
    /// under way, asks a running app to close, and runs under the installing marker.
    /// </summary>
    private async Task InstallWhenFreeAsync(string machineId)
    {
        if (_staged is not { } release)
            return;
        var path = Path.Combine(_updates, release.FileName);

        bool installed;
        int? msiCode = null;
        string detail;
        try
        {
            if (release.IsUpdaterPayload)
            {
                Setup.ReplaceWorkingCopy(path);
                installed = true;
                detail = "working copy replaced";
            }
            else
            {
                var app = UpdateState.ReadApp();
                if (app is { Busy: true } && Running(app))
                {
                    Waiting("staged, waiting while the app is busy");
                    return;
                }
                if (UpdateState.InstallUnderWay(DateTime.UtcNow))
                {
                    Waiting("staged, waiting for another install to end");
                    return;
                }
                if (Running(app))
                {
                    // On screen, the release waits for the person's Install now, which closes the app.
                    if (app!.Window == AppWindow.Shown)
                    {
                        Waiting("staged, waiting while the app is on screen");
                        return;
                    }
                    // Hidden in the tray, the app closes when it sees this, and the install follows
                    // once it is gone.
                    File.WriteAllText(UpdatePaths.CloseRequest, release.Version);
                    Waiting("staged, waiting for the app to close");
                    return;
                }

                Log.Say($"installing {release.FileName}");
                File.WriteAllText(UpdatePaths.Installing, release.Version);
                Write(Now with { Doing = $"installing {release.Version}", AtUtc = DateTime.UtcNow });
                try
                {
                    msiCode = Setup.RunMsi(path);
                }
                finally
                {
                    Discard(UpdatePaths.Installing);
                    Discard(UpdatePaths.CloseRequest);
                }
                installed = UpdateState.MsiWentThrough(msiCode.Value);
                detail = $"msiexec {msiCode}";
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            installed = false;
            detail = $"{e.GetType().Name}: {e.Message}";
        }

        await FinishAsync(release, machineId, installed, detail, msiCode);
    }

    /// <summary>Reports the install's outcome once and lets the staged file go.</summary>
    internal async Task FinishAsync(Api.Release release, string machineId, bool installed, string detail, int? msiCode)
    {
        _staged = null;
        var outcome = installed ? "installed" : "failed";
        Log.Say($"{outcome} {release.Version}: {detail}");
        if (!await _api.ReportAsync(outcome, machineId, _from, release.Version, detail))
            Log.Say("the outcome could not be reported");

        Discard(Path.Combine(_updates, release.FileName));
        Write(installed
            ? Now with { Doing = "installed", StagedVersion = "", MsiCode = msiCode,
                         InstalledVersion = release.IsUpdaterPayload ? Now.InstalledVersion : release.Version,
                         ConsecutiveFailures = 0, AtUtc = DateTime.UtcNow }
            : Now with { Doing = "install failed", StagedVersion = "", MsiCode = msiCode,
                         ConsecutiveFailures = Now.ConsecutiveFailures + 1, AtUtc = DateTime.UtcNow });
    }

    /// <summary>A former run's crash log, sent once: it is deleted when the server has had it.</summary>
    internal static async Task SendFormerCrashAsync(Api api, string crashLog, string machineId)
    {
        string text;
        try
        {
            if (!File.Exists(crashLog))
                return;
            text = File.ReadAllText(crashLog);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        var cut = text.IndexOf('\n');
        var reason = cut < 0 ? text : text[..cut];
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "";
        if (await api.SendCrashAsync(machineId, version, Path.GetFileName(Log.RunFile), reason, text[(cut + 1)..]))
            Discard(crashLog);
    }

    // Whether the app that wrote the snapshot still runs; a snapshot left by a crashed app does not.
    private static bool Running(AppSnapshot? app)
    {
        if (app is null)
            return false;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(app.ProcessId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void Failed(string doing)
    {
        Log.Say(doing);
        Write(Now with { Doing = doing, ConsecutiveFailures = Now.ConsecutiveFailures + 1, AtUtc = DateTime.UtcNow });
    }

    // Written only when it says something new; the beat keeps it fresh.
    private void Waiting(string doing)
    {
        if (Now.Doing != doing)
            Write(Now with { Doing = doing, AtUtc = DateTime.UtcNow });
    }

    // The file is written again as it is: its write time tells the app the updater runs.
    private void KeepFresh()
    {
        lock (_gate)
            Write(Now);
    }

    private void Write(UpdaterSnapshot state)
    {
        lock (_gate)
        {
            Now = state;
            _writtenUtc = DateTime.UtcNow;
            if (!_write(state))
                Log.Say("updater.json could not be written");
        }
    }

    private static void Discard(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
