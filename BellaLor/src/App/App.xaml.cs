using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BellaLor.App.ViewModels;
using BellaLor.App.Views;
using BellaLor.Core;
using BellaLor.Protocol;
using BellaLor.Updating;

namespace BellaLor.App;

/// <summary>
/// The program's start: the language and the palette before any window, the parts that other parts
/// wait on, then the main window with its place in the notification area. While it runs it tells the
/// updater what it is doing, and it steps aside when the updater is about to install.
/// </summary>
public partial class App : Application
{
    /// <summary>The switch the post-restart check leaves in RunOnce (see <see cref="PostRestartReporter.Arm"/>).</summary>
    private const string PostInstallSwitch = "--post-install";

    /// <summary>How often the updater is told what the app is doing, and the close request looked for.</summary>
    private static readonly TimeSpan SnapshotEvery = TimeSpan.FromSeconds(5);

    private static readonly HttpClient Http = new();

    private ElevatedBroker? _broker;

    /// <summary>The one helper of this run; the Drivers tab installs through it.</summary>
    internal ElevatedBroker? Broker => _broker;
    private TrayPresence? _tray;
    private DispatcherTimer? _snapshotTimer;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Language.Apply(e.Args);
        ThemeManager.Apply(ThemeManager.Current);
        MachineMark.Accessor = () => MachineIdentity.Mark;

        // One helper for the whole run: the partner's mark goes through it, and a mark left waiting
        // by an earlier run is written once it is up.
        _broker = new ElevatedBroker();
        PartnerMark.Broker = _broker;
        _ = PartnerMark.RetryPendingAsync();

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        _ = PruneDownloadsAsync();
        if (e.Args.Any(a => string.Equals(a, PostInstallSwitch, StringComparison.OrdinalIgnoreCase)))
            _ = CheckAfterRestartAsync();

        HandOverMachineId();

        var window = new MainWindow();
        MainWindow = window;
        _tray = new TrayPresence(window);
        window.Closing += (_, closing) => closing.Cancel = _tray.HandleClosing();
        window.Show();

        WriteSnapshot();
        _snapshotTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = SnapshotEvery };
        _snapshotTimer.Tick += (_, _) => OnSnapshotTick();
        _snapshotTimer.Start();
        AppLog.Info(LogArea.Launch, $"started {BuildInfo.Version} in {Language.AppLanguage}");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _snapshotTimer?.Stop();
        // What the app told the updater stops being true as it goes.
        UpdateState.ClearApp();
        _tray?.Dispose();
        // The broker's dispose never waits on this thread, so blocking here cannot deadlock.
        _broker?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        base.OnExit(e);
    }

    private void OnSnapshotTick()
    {
        // The updater has a release to install and asks the app to step aside; a request left
        // from before this start is not this run's.
        if (UpdateState.InstallImminent && File.GetLastWriteTimeUtc(UpdatePaths.CloseRequest) >= _startedUtc)
        {
            AppLog.Info(LogArea.Launch, "the updater is about to install; closing");
            _snapshotTimer?.Stop();
            _tray?.ExitForUpdate();
            Shutdown();
            return;
        }

        WriteSnapshot();
    }

    /// <summary>What the app is doing, for the updater: whether the window is up, whether an install runs, and where it runs from.</summary>
    private void WriteSnapshot()
    {
        var (placement, files) = InstallationInventory.Placement();
        UpdateState.WriteApp(new AppSnapshot(
            Environment.ProcessId,
            MainWindow?.IsVisible == true ? AppWindow.Shown : AppWindow.Hidden,
            (MainWindow?.DataContext as MainViewModel)?.IsBusy == true,
            BuildInfo.ShortVersion,
            DateTime.UtcNow,
            Language.WindowsLanguage,
            Language.AppLanguage,
            HomeLocation.Country,
            placement,
            files));
    }

    /// <summary>The updater asks the server under this PC's id, which it reads from the handover file.</summary>
    private static void HandOverMachineId()
    {
        try
        {
            Directory.CreateDirectory(UpdatePaths.AppOwn);
            File.WriteAllText(UpdatePaths.IdHandover, MachineIdentity.StableComputerId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(LogArea.Launch, "could not hand the machine id to the updater: " + ex.Message);
        }
    }

    private static async Task PruneDownloadsAsync()
    {
        var pruned = await Task.Run(DownloadPruner.Run);
        if (pruned.Removed)
            AppLog.Info(LogArea.Launch, $"removed {pruned.Files} old download(s), {pruned.Bytes / 1024} KB");
    }

    private static async Task CheckAfterRestartAsync()
    {
        try
        {
            var summary = await PostRestartReporter.RunAsync(Http);
            AppLog.Info(LogArea.Restart, $"post-restart check: {summary}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Error(LogArea.Restart, "the post-restart check failed", ex);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // A lost render thread (a display driver that just changed, for one) is survived a number of times.
        if (RenderThreadLoss.ShouldCarryOn(e.Exception))
        {
            AppLog.Warn(LogArea.App, $"the render thread was lost and the window carries on ({RenderThreadLoss.SurvivedThisSession} this session, {RenderThreadLoss.SurvivedInGrace} after a display install)");
            e.Handled = true;
            return;
        }

        InstallationInventory.ReportIfAssemblyMissing(LogArea.App, e.Exception);
        AppLog.Error(LogArea.App, "unhandled exception", e.Exception, important: true);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is not Exception ex) return;
        InstallationInventory.ReportIfAssemblyMissing(LogArea.App, ex);
        AppLog.Error(LogArea.App, "unhandled exception", ex, important: true);
    }
}
