/*
 * Runs the Drivers tab's scan, install and ignore commands. A scan reads WMI, enumerates devices
 * and asks the catalogue for matches, then drops ignored offers, rebuilds the rows, records offers
 * in the update history, saves a snapshot, sends a scan report and starts a background upload
 * pass. An install checks the free allowance, confirms with the person, makes a restore point
 * through the elevated broker, then downloads and installs each row in turn, checking the
 * allowance again before each row and recording every outcome. IsScanning and IsInstallRunning
 * keep a scan and an install from overlapping, and the session counters set along the way are sent
 * with each scan report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaLor.App.Views;
using BellaLor.Core;
using BellaLor.Elevation;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// The Drivers tab: the scan with its steps, the install of the rows asked for, ignoring an offer
/// from its row, and the upload pass that follows a scan.
/// </summary>
public partial class MainViewModel
{
    /// <summary>The steps of the scan under way or last run, in the order it takes them.</summary>
    public ObservableCollection<ScanStepViewModel> ScanSteps { get; } = new();

    /// <summary>What the last scan came to, in one sentence.</summary>
    [ObservableProperty] private string _scanStatus = Strings.Scan_StatusReady;

    /// <summary>Where the install under way is, or what the last one came to.</summary>
    [ObservableProperty] private string _installLine = "";

    /// <summary>
    /// True from the start of ScanAsync until its finally block; while it is set, neither a second
    /// scan nor an install can start.
    /// </summary>
    [ObservableProperty] private bool _isScanning;

    /// <summary>True from the install button to the last row, the restore point included.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isInstallRunning;

    /// <summary>The one helper of this run, which the App starts with the window.</summary>
    private static ElevatedBroker Broker => ((App)Application.Current).Broker!;

    /// <summary>The pass over this PC's drivers that follows a scan; one at a time.</summary>
    private Task? _uploadPass;

    // What this session counted, sent with every scan report (ScanReport).
    private int _installPressed, _blockedByAllowance, _cancelledAtConfirm, _downloadFailed,
        _cancelledRestoreOff, _refusedNoRollback, _batchRuns, _listSeen, _selectionMade, _batchOfferShown;

    // ---- scan ----

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Both flags are checked and set before the first await, on the calling thread, so a
        // second click while a scan or install is running returns here.
        if (IsScanning || IsInstallRunning) return;
        IsScanning = true;
        ScanStatus = Strings.Scan_ReadingThisPc;

        // The five labels match the five Begin and Finish pairs below in order, so each step index
        // points at its own row.
        ScanSteps.Clear();
        foreach (var label in new[] { Strings.Scan_StepSystemInformation, Strings.Scan_StepEnumerating,
                     Strings.Scan_StepPreparing, Strings.Scan_StepAsking, Strings.Scan_StepMatching })
            ScanSteps.Add(new ScanStepViewModel(label));
        // Each step calls Begin(step) and then Finish(step++), so after a throw, step is the index
        // of the step that was running, and the catch block marks that step as failed.
        var step = 0;

        try
        {
            Begin(step);
            // ReadMachineProfile catches its own errors and returns null, so a WMI failure does
            // not stop the scan; only the machine summary in the snapshot is left empty.
            var profile = await Task.Run(ReadMachineProfile);
            Finish(step++, Strings.Scan_DoneSystemInformation);

            Begin(step);
            // Errors from the device scan are not caught here and go to the catch block below,
            // which ends the scan.
            var devices = await Task.Run(() => new DeviceScanner().Scan());
            Finish(step++, Strings.Scan_DoneEnumerated);

            // The request carries the devices with this Windows' version and architecture.
            Begin(step);
            int osMajor = OsVersion.Major, osMinor = OsVersion.Minor, osBuild = OsVersion.Build;
            var architecture = OsVersion.Architecture;
            Finish(step++, Strings.Scan_DonePrepared);

            // The catalogue client reads no setting of its own; it is pointed like the other v1 clients.
            Begin(step);
            // The endpoint comes from the DMX_API_URL environment variable. A null result means
            // the catalogue did not answer; the scan still lists devices, with no offers, and the
            // status line says so.
            var matches = await new CatalogueApiClient(Http, Environment.GetEnvironmentVariable("DMX_API_URL"))
                .MatchAsync(devices, osMajor, osMinor, osBuild, architecture);
            Finish(step++, matches is null ? Strings.Scan_DoneDatabaseUnreachable : Strings.Scan_DoneReceived);

            Begin(step);
            // Offers the person asked not to see again are left out; the device is still listed.
            var ignore = new IgnoreList();
            // Keeps one match per device hash, the first one left after suppressed offers are
            // removed. Keys compare without regard to case, so matches for "a1" and "A1" collapse
            // into one entry, and the row builder finds it for either spelling.
            var byHash = (matches ?? [])
                .Where(m => !ignore.IsSuppressed(m.Hmd5, m.Version))
                .GroupBy(m => m.Hmd5, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The history and failure checks below read Devices, so they must run after the rows
            // are rebuilt here.
            ShowDevices(devices, byHash);
            _listSeen++;

            // Every offer goes into the history, where its outcome is written later; a package that
            // already failed against this device stops being offered.
            var history = UpdateHistory.Load();
            // Assumes every row with HasUpdate has a Match, because PackageId is read through it.
            history.RecordFound(Devices.Where(d => d.HasUpdate).Select(d => new UpdateHistoryEntry
            {
                Hmd5 = d.Device.Hmd5,
                DeviceName = d.Name,
                Manufacturer = d.Manufacturer,
                InstalledVersion = d.InstalledVersion,
                AvailableVersion = d.AvailableVersion,
                AvailableDate = d.AvailableDate,
                FirstSeenUtc = DateTime.UtcNow,
                PackageId = d.Match!.PackageId,
            }).ToList());
            // Rows whose offered version has already failed on this device are marked as failed.
            // The list is copied first so that marking rows cannot affect the sequence being
            // walked.
            foreach (var row in Devices.Where(d => d.HasUpdate && history.HasFailed(d.Device.Hmd5, d.AvailableVersion)).ToList())
                row.NoteInstallFailed();
            Finish(step++, Strings.Scan_DoneMatched);

            // Any saved snapshot counts, whatever its age, because the maximum age is
            // TimeSpan.MaxValue. This must be read before the Save below, or the scan would never
            // count as the first.
            var firstScan = ScanSnapshot.Load(MachineIdentity.StableComputerId, TimeSpan.MaxValue) is null;
            // Stores an empty match list when the catalogue did not answer, with DatabaseAnswered
            // false, so a reader can tell no answer apart from no matches.
            ScanSnapshot.Save(new ScanSnapshot
            {
                ComputerId = MachineIdentity.StableComputerId,
                TakenUtc = DateTime.UtcNow,
                DeviceCount = devices.Count,
                ThirdPartyCount = devices.Count(d => !d.IsStandardDriver && d.InfPath.Length > 0),
                DatabaseAnswered = matches is not null,
                MachineSummary = MachineDescription.Compose(profile?.ProcessorName) ?? "",
                Devices = devices.ToList(),
                Matches = matches ?? new List<DriverMatch>(),
            });

            // Decides which of the three status sentences to show; a catalogue that did not answer
            // takes priority over missing drivers.
            var missing = Devices.Any(d => d.ShowsNoDriverNow);
            ScanStatus = matches is null ? Strings.Scan_StatusDatabaseUnreachable
                : missing ? Strings.Scan_StatusJustNowMissing : Strings.Scan_StatusJustNow;
            AppLog.Info(LogArea.Scan, $"{devices.Count} device(s), {matches?.Count.ToString() ?? "no answer from"} catalogue match(es), {Devices.Count(d => d.HasUpdate)} offer(s) listed");

            // Not awaited. The report, including the current counter values, is built before
            // ReportScanAsync reaches its first await, so later counter changes do not affect it.
            _ = ReportScanAsync(devices, matches is not null, firstScan);
            StartUploadPass();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If the failure came after the last step finished, for example while saving the
            // snapshot, step equals ScanSteps.Count, so no step is marked and only the status
            // changes.
            if (step < ScanSteps.Count) Finish(step, Strings.Scan_DoneFailed);
            ScanStatus = Strings.Scan_StatusCouldNotScan;
            AppLog.Error(LogArea.Scan, "the scan failed", ex);
        }
        finally
        {
            // Runs on success and on failure, so a failed scan still lets the next scan or an
            // install start.
            IsScanning = false;
        }
    }

    /// <summary>
    /// Only sets the running flag; Finish clears it and replaces the label with the step's result.
    /// </summary>
    private void Begin(int step) => ScanSteps[step].IsRunning = true;

    /// <summary>
    /// Replaces the step's label with what the step came to, such as done or failed.
    /// </summary>
    private void Finish(int step, string label)
    {
        ScanSteps[step].IsRunning = false;
        ScanSteps[step].IsDone = true;
        ScanSteps[step].Label = label;
    }

    /// <summary>This PC's processor and memory as WMI gives them; null when it would not.</summary>
    private static MachineProfile? ReadMachineProfile()
    {
        // Fills a new profile from the WMI data; if anything throws, the scan goes on without
        // system information.
        try
        {
            var profile = new MachineProfile();
            ComputerInfoCollector.Populate(profile, WmiCollector.Collect());
            return profile;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the message is logged, as a warning, since the scan can continue without this
            // information.
            AppLog.Warn(LogArea.Scan, "could not read the system information: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Rows can group several devices, so DevicesWithUpdate adds up InstanceCount while
    /// DownloadsAvailable counts rows. One row covering three identical devices gives 3 and 1.
    /// </summary>
    private async Task ReportScanAsync(IReadOnlyList<ScannedDevice> devices, bool databaseAnswered, bool firstScan)
    {
        var offered = Devices.Where(d => d.HasUpdate).ToList();
        var sent = await new ScanReportClient(Http).ReportAsync(new ScanReport
        {
            ComputerId = MachineIdentity.StableComputerId,
            DevicesScanned = devices.Count,
            DevicesWithUpdate = offered.Sum(d => d.InstanceCount),
            DevicesWithoutDriver = devices.Count(d => d.HasNoDriver),
            // Unknown when the catalogue did not answer.
            MissingDriversOffered = databaseAnswered ? offered.Count(d => d.IsMissingDriver) : null,
            DownloadsAvailable = offered.Count,
            FirstScan = firstScan,
            OsBuild = OsVersion.Build,
            OsMajor = OsVersion.Major,
            OsMinor = OsVersion.Minor,
            ClientVersion = InstallReporter.ClientVersion,
            WmiUnavailable = WmiCollector.Unavailable,
            InstallPressed = _installPressed,
            BlockedByAllowance = _blockedByAllowance,
            CancelledAtConfirm = _cancelledAtConfirm,
            DownloadFailed = _downloadFailed,
            CancelledRestoreOff = _cancelledRestoreOff,
            RefusedNoRollback = _refusedNoRollback,
            BatchRuns = _batchRuns,
            ListSeen = _listSeen,
            SelectionMade = _selectionMade,
            BatchOfferShown = _batchOfferShown,
        });
        // A report the server did not take is only logged; the scan result is not affected.
        if (!sent) AppLog.Info(LogArea.Scan, "the scan report was not taken");
    }

    /// <summary>One pass of the driver upload after a scan, in the background; it logs its own lines and never throws.</summary>
    private void StartUploadPass()
    {
        // A pass still running means no new pass starts. A scan during a pass therefore adds no
        // second pass, and its devices wait for a later scan.
        if (_uploadPass is { IsCompleted: false }) return;
        // Runs on the thread pool, so the window stays responsive during the upload.
        _uploadPass = Task.Run(async () =>
        {
            var pass = await new DriverUploader(new UploadClient(Http)).RunAsync();
            AppLog.Info(LogArea.Upload, $"pass done: {pass.Summary}");
        });
    }

    // ---- install ----

    [RelayCommand]
    private Task InstallAsync(DeviceItemViewModel row) => InstallRowsAsync([row]);

    /// <summary>
    /// Sends only rows that are both selected and still able to offer an install; an empty result
    /// makes InstallRowsAsync return without doing anything.
    /// </summary>
    [RelayCommand]
    private Task InstallSelectedAsync() => InstallRowsAsync(Devices.Where(d => d.IsSelected && d.CanOfferInstall).ToList());

    private async Task InstallRowsAsync(IReadOnlyList<DeviceItemViewModel> rows)
    {
        // Returns before counting anything or setting the flag, so an empty or blocked request
        // leaves no trace.
        if (rows.Count == 0 || IsScanning || IsInstallRunning) return;
        IsInstallRunning = true;
        try
        {
            // Counted once per press, whether the install is for one row or a batch.
            _installPressed++;
            var owner = Application.Current.MainWindow;
            var limit = new FreeTierLimit();
            // A return inside the try still runs the finally block, so IsInstallRunning is cleared
            // on every early exit.
            if (!WithinAllowance(limit, rows)) return;

            var batch = rows.Count > 1;
            if (batch) _batchOfferShown++;
            // A batch gets the batch wording. A single row gets wording that depends on whether
            // the device has no driver installed yet.
            if (!ConfirmDialog.Ask(owner,
                    batch ? Strings.Install_BatchPromptTitle : Strings.Install_PromptTitle,
                    batch ? Strings.Install_BatchPromptHeadline : Strings.Install_PromptHeadline,
                    batch ? Strings.Install_BatchPromptDetail
                        : rows[0].HasNoDriverInstalled ? Strings.Install_PromptDetailNoDriver : Strings.Install_PromptDetail,
                    Strings.MainWindow_Install, Strings.MainWindow_NotNow))
            {
                _cancelledAtConfirm++;
                return;
            }
            if (batch) _batchRuns++;

            // The restore point is made once for the whole run, before any row is installed.
            InstallLine = Strings.Install_CreatingRestorePoint;
            var point = await RestorePointService.CreateAsync(Broker, Strings.RestorePoint_Description);
            AppLog.Info(LogArea.Install, $"restore point: {point.Result} - {point.Message}");
            if (!GoOnWithout(point, owner, rows)) return;
            // A Throttled result lets the install go on but does not note a restore point on the
            // rows.
            if (point.Result == RestorePointResult.Created)
                foreach (var row in rows) row.NoteRestorePoint();

            // Counts only Installed outcomes; a rolled-back or failed row does not count, and this
            // number is passed to the allowance check.
            int installed = 0;
            var stopped = false;
            for (var i = 0; i < rows.Count && !stopped; i++)
            {
                // The allowance is asked again before every row: each install takes a slot.
                if (i > 0 && !WithinAllowance(limit, rows.Skip(i).ToList(), installed))
                {
                    stopped = true;
                    break;
                }
                InstallLine = batch ? string.Format(Strings.Install_BatchProgress, i + 1, rows.Count)
                    : string.Format(Strings.Install_InstallingNamed, rows[i].Name);
                // The result is null only when the helper could not be run; a failed download
                // returns Failed and the loop goes on.
                var outcome = await InstallOneAsync(rows[i], point.Result);
                if (outcome == UpdateOutcome.Installed) installed++;
                // The helper could not be run at all: the rows after it would meet the same.
                stopped = outcome is null;
                // Runs for each attempted row, whatever its outcome.
                rows[i].ClearSelectionIfUseless();
            }

            // A stop takes priority, then zero installs, then the batch or single message. A
            // single row that rolled back shows the none-installed line.
            InstallLine = stopped ? Strings.Install_BatchStopped
                : installed == 0 ? Strings.MainWindow_InstalledNone
                : batch ? Strings.Install_BatchFinished : Strings.MainWindow_InstalledDone;
        }
        finally
        {
            // Runs on every exit path, including the early returns for the allowance, the
            // confirmation and the restore point.
            IsInstallRunning = false;
        }
    }

    /// <summary>
    /// The free tier's allowance, counted from the update history; when it is spent the wall lists
    /// the rows still waiting and nothing is installed. Spent part-way through a batch (installed
    /// given), the batch ends and the licence list says what it came to instead of the wall.
    /// </summary>
    private bool WithinAllowance(FreeTierLimit limit, IReadOnlyList<DeviceItemViewModel> waiting, int? installed = null)
    {
        // Reloads the history on every call, so installs recorded earlier in the same batch count
        // against the allowance.
        var decision = limit.Check(UpdateHistory.Load(), IsPro);
        if (decision.Allowed) return true;

        _blockedByAllowance++;
        AppLog.Info(LogArea.Licence, $"install stopped by the free allowance: {decision.Verdict}, {decision.UsedToday} today, {decision.UsedThisMonth} this month");
        InstallLine = decision.Message;
        // A partner's install keeps the wall, whose button opens the partner's purchase page.
        if (installed is { } done && PartnerLinks.Current.PurchaseLink is null)
        {
            // Shows how many rows were installed and how many are still waiting, in place of the
            // wall.
            new LicenceStoreDialog(new LicenceStoreDialog.AfterRun(done, waiting.Count)) { Owner = Application.Current.MainWindow }.ShowDialog();
            return false;
        }
        // Success rate and clean-install text appear only for rows with reliability data;
        // otherwise those fields are empty strings.
        var items = waiting.Select(d => new AllowanceWall.Withhold(
            d.Name,
            d.AvailableVersion.Length > 0 ? string.Format(Strings.Withheld_Version, d.AvailableVersion) : Strings.Withheld_AnUpdate,
            d.HasReliability ? string.Format(Strings.Withheld_SuccessRate, Math.Round(d.SuccessPercent)) : "",
            d.HasReliability ? Strings.Withheld_InstalledCleanly : "")).ToList();
        // Tells the wall whether an account is already stored; when the wall returns true, sign-in
        // is requested.
        if (AllowanceWall.Show(Application.Current.MainWindow, decision, items, waiting.Count, AccountStore.Load() is not null))
            RequestSignIn();
        return false;
    }

    /// <summary>
    /// Whether to install when no restore point was made: a recent one Windows kept is enough,
    /// otherwise the person decides.
    /// </summary>
    private bool GoOnWithout(RestorePointOutcome point, Window owner, IReadOnlyList<DeviceItemViewModel> rows)
    {
        // Created and Throttled go ahead without asking; every other result asks the person.
        if (point.Result is RestorePointResult.Created or RestorePointResult.Throttled) return true;

        var protectionOff = point.Result == RestorePointResult.Disabled;
        var declined = point.Result == RestorePointResult.ElevationDeclined;
        // The wording depends on the cause: system protection turned off, elevation declined, or
        // another failure.
        if (ConfirmDialog.Ask(owner,
                protectionOff ? Strings.Install_NoProtectionTitle : Strings.Install_NoRestorePointTitle,
                point.Message,
                protectionOff ? Strings.Install_NoProtectionDetail
                    : declined ? Strings.Install_NoRestorePointDeclinedDetail : Strings.Install_NoRestorePointFailedDetail,
                Strings.MainWindow_Install, Strings.MainWindow_NotNow))
            return true;

        // Protection being off and any other cause are counted separately in the scan report.
        if (protectionOff) _cancelledRestoreOff++;
        else _refusedNoRollback++;
        // Every row in the run gets a reason it was not installed, since none of them was
        // attempted.
        foreach (var row in rows)
            row.InstallStatus = declined ? Strings.Install_NotInstalledNoApproval : Strings.Install_NotInstalledNoProtection;
        InstallLine = Strings.MainWindow_InstalledNone;
        return false;
    }

    /// <summary>
    /// Downloads and installs one row's package. Returns what went into the history, Failed for a
    /// download that did not arrive, and null when the helper could not be run.
    /// </summary>
    private async Task<UpdateOutcome?> InstallOneAsync(DeviceItemViewModel row, RestorePointResult restorePoint)
    {
        // Relies on the row having a Match; the package id names the download and the version is
        // recorded in the history.
        var match = row.Match!;
        // The file is named after the package id in the current download folder, for example
        // 1234.zip.
        var path = Path.Combine(DownloadPaths.Current, $"{match.PackageId}.zip");

        // Resets the row's install and download state before this attempt.
        row.InstallStatus = "";
        row.IsProgressKnown = true;
        row.DownloadProgress = 0;
        row.DownloadStatus = Strings.Download_Downloading;
        row.IsDownloading = true;
        var packages = new PackageApiClient(Http);
        // The handler ignores reports that arrive after IsDownloading is cleared. A fraction of
        // 0.42 shows 42 percent; a null fraction switches to indeterminate progress and shows the
        // bytes received so far.
        var progress = new Progress<PackageApiClient.Progress>(p =>
        {
            if (!row.IsDownloading) return;
            row.IsProgressKnown = p.Fraction is not null;
            row.DownloadProgress = (p.Fraction ?? 0) * 100;
            row.DownloadStatus = p.Fraction is { } fraction
                ? string.Format(Strings.Download_DownloadingProgress, (int)(fraction * 100))
                : string.Format(Strings.Download_DownloadingSoFar, DriverArchiver.Size(p.BytesReceived));
        });
        PackageDownloadResult downloaded;
        try
        {
            downloaded = await packages.DownloadAsync(match.PackageId, path, progress);
        }
        finally
        {
            // Cleared whether the download succeeded, failed or threw, so late progress reports
            // are ignored.
            row.IsDownloading = false;
        }

        // A failed download returns Failed without writing to the history and without calling
        // NoteInstallFailed.
        if (downloaded != PackageDownloadResult.Ok)
        {
            _downloadFailed++;
            AppLog.Warn(LogArea.Install, $"package {match.PackageId} for {row.Name} did not download: {downloaded} {packages.LastError}");
            row.DownloadStatus = downloaded switch
            {
                PackageDownloadResult.NotFound => Strings.Download_NoLongerAvailable,
                PackageDownloadResult.NotPermitted => Strings.Download_Refused,
                PackageDownloadResult.Stalled => Strings.Download_StalledResumable,
                PackageDownloadResult.ChecksumMismatch => Strings.Download_ChecksumMismatch,
                PackageDownloadResult.NotEnoughRoom => Strings.Download_NotEnoughRoom,
                _ => Strings.Download_CouldNotReachTheServer,
            };
            row.InstallStatus = string.Format(Strings.Install_NotInstalledBecause, row.DownloadStatus);
            return UpdateOutcome.Failed;
        }
        row.DownloadStatus = Strings.Download_Downloaded;
        row.DownloadedPath = path;

        row.ShowInstallProgress = true;
        row.IsInstalling = true;
        // Until the helper is running, the row says it is waiting for approval; the loop below
        // switches it to installing once the helper starts.
        row.InstallStatus = Broker.IsRunning ? Strings.Install_Installing : Strings.Install_WaitingForApproval;
        BrokerResponse response;
        var clock = Stopwatch.StartNew();
        // A display driver install may take the render thread with it: the window survives that for a while.
        if (RenderThreadLoss.IsDisplayClass(row.Device.ClassDev)) RenderThreadLoss.NoteDisplayInstall();
        try
        {
            // Uses the id at the catalogue's matched rank from the device's hardware and
            // compatible ids, or the row's HardwareId when none is found.
            var sending = Broker.SendAsync(new BrokerRequest
            {
                Verb = BrokerVerb.InstallDriver,
                ArchivePath = path,
                // The helper binds the id the catalogue matched, as Windows does with the package's INF.
                Hwid = OfferRules.MatchedId(match.MatchedIdRank, row.Device.HardwareIds, row.Device.CompatibleIds) ?? row.HardwareId,
                PackageId = match.PackageId,
            });
            // The row's clock runs while the helper works.
            while (await Task.WhenAny(sending, Task.Delay(TimeSpan.FromSeconds(1))) != sending)
            {
                if (Broker.IsRunning) row.InstallStatus = Strings.Install_Installing;
                // Updated about once a second while the request is pending; 75 seconds shows as
                // "1:15".
                row.InstallElapsed = clock.Elapsed.ToString(@"m\:ss");
            }
            // By now the task has completed, so this only gets its response or rethrows its
            // exception.
            response = await sending;
        }
        finally
        {
            // Runs even if the request throws, so the row never stays stuck in its installing
            // state.
            row.IsInstalling = false;
            row.InstallElapsed = "";
            row.ShowInstallProgress = false;
        }

        // Blank strings become null before they are reported.
        var offered = new InstallReporter.OfferedDriver(
            NullIfBlank(row.InstalledVersion), NullIfBlank(row.InstalledDate),
            NullIfBlank(match.Version), NullIfBlank(match.DriverDateRaw), NullIfBlank(row.DeviceClass),
            NullIfBlank(row.Device.MatchingDeviceId), match.MatchedIdRank, row.HasNoDriverInstalled);
        // Loaded after the install so the outcome is written to the current history.
        var history = UpdateHistory.Load();
        AppLog.Info(LogArea.Install, $"{row.Name}: package {match.PackageId} - {response.Status} {response.ErrorCode} {response.Message} {response.Detail} (found {response.FoundVersion}, restart {response.RebootRequired})");

        // NotRun returns null, which stops the rest of the batch. Nothing is written to the
        // history, because nothing was installed.
        if (response.Status == BrokerStatus.NotRun)
        {
            // Nothing was attempted: the prompt was refused or the helper would not start.
            row.InstallStatus = Broker.ElevationDeclined ? Strings.Install_NotInstalledNoApproval
                : string.Format(Strings.Install_NotInstalledBecause, response.Message);
            _ = InstallReporter.ReportAsync(Http, match.PackageId, row.HardwareId, InstallResult.NotAttempted, offer: offered);
            return null;
        }

        // A failure is written to the history and reported twice: once as an install result and
        // once as a detailed failure report with archive details and up to 16 KB of the app log
        // tail.
        if (response.Status != BrokerStatus.Ok)
        {
            row.NoteInstallFailed();
            row.InstallStatus = string.Format(Strings.Install_NotInstalledBecause, response.Message);
            history.RecordOutcome(row.Device.Hmd5, match.Version, UpdateOutcome.Failed, response.Detail ?? response.Message);
            _ = InstallReporter.ReportAsync(Http, match.PackageId, row.HardwareId, InstallResult.Failed,
                response.ErrorCode, offer: offered, foundVersion: response.FoundVersion);
            _ = new FailureReportClient(Http).SendAsync(new InstallFailureReport
            {
                PackageId = match.PackageId,
                Hwid = row.HardwareId,
                DeviceName = row.Name,
                Manufacturer = row.Manufacturer,
                InstalledVersion = row.InstalledVersion,
                OfferedVersion = match.Version,
                ErrorCode = response.ErrorCode,
                Message = response.Message,
                InfName = response.InfName ?? "",
                Detail = response.Detail ?? "",
                ArchiveName = Path.GetFileName(path),
                ArchiveBytes = new FileInfo(path).Length,
                RestorePoint = restorePoint.ToString(),
                AppLogTail = AppLog.Tail(16 * 1024),
                ComputerId = MachineIdentity.StableComputerId,
                OsBuild = OsVersion.Build,
                OsMajor = OsVersion.Major,
                OsMinor = OsVersion.Minor,
                Architecture = OsVersion.Architecture,
                ClientVersion = InstallReporter.ClientVersion,
            });
            return UpdateOutcome.Failed;
        }

        // Recorded as Installed now, and a pending install is stored so the check after the
        // restart can confirm the version.
        if (response.RebootRequired)
        {
            // The verdict waits for the restart: the check after it reports and records it.
            row.IsInstalled = true;
            row.NoteRestartRequired();
            row.InstallStatus = Strings.Install_DoneRestartNeeded;
            history.RecordOutcome(row.Device.Hmd5, match.Version, UpdateOutcome.Installed, response.Detail ?? "");
            PendingInstallStore.Load().Add(new PendingInstall
            {
                PackageId = match.PackageId,
                Hmd5 = row.Device.Hmd5,
                Hwid = row.HardwareId,
                DeviceName = row.Name,
                InstalledAtUtc = DateTime.UtcNow,
                ExpectedVersion = match.Version,
                PreviousVersion = row.InstalledVersion,
                BootTimeAtInstallUtc = PendingInstallStore.BootTimeUtc,
                RebootRequired = true,
                NoDriverBefore = row.HasNoDriverInstalled,
            });
            PostRestartReporter.Arm();
            return UpdateOutcome.Installed;
        }

        // If Windows reports a lower version than the one offered, the change did not take.
        // Example: offered 2.1 and found 2.0 gives RolledBack; an equal or higher found version
        // falls through to Installed.
        if (response.FoundVersion is { Length: > 0 } found && DriverVersionComparer.Compare(found, match.Version) < 0)
        {
            // Windows kept the driver it had: nothing changed, and the offer stops.
            row.NoteNoChangeNeeded();
            history.RecordOutcome(row.Device.Hmd5, match.Version, UpdateOutcome.RolledBack, response.Detail ?? "");
            _ = InstallReporter.ReportAsync(Http, match.PackageId, row.HardwareId, InstallResult.RolledBack,
                response.ErrorCode, offer: offered, foundVersion: found);
            return UpdateOutcome.RolledBack;
        }

        row.IsInstalled = true;
        row.InstallStatus = Strings.Install_Done;
        history.RecordOutcome(row.Device.Hmd5, match.Version, UpdateOutcome.Installed, response.Detail ?? "");
        _ = InstallReporter.ReportAsync(Http, match.PackageId, row.HardwareId, InstallResult.Installed,
            response.ErrorCode, offer: offered, foundVersion: response.FoundVersion);
        return UpdateOutcome.Installed;
    }

    /// <summary>
    /// Treats empty and whitespace-only strings alike.
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    // ---- ignore ----

    [RelayCommand]
    private void IgnoreDevice(DeviceItemViewModel row)
    {
        if (!ConfirmDialog.Ask(Application.Current.MainWindow, Strings.MainWindow_IgnoreThisDevice,
                Strings.Ignore_DeviceConfirm, Strings.Ignore_DeviceDetail, Strings.Ignore_DeviceButton))
            return;
        var ignore = new IgnoreList();
        // Every distinct device hash in the row is ignored, so each grouped instance drops out of
        // later scans.
        foreach (var hmd5 in Hashes(row)) ignore.IgnoreDevice(hmd5, row.Name);
        Withdraw(row, Strings.Ignore_DeviceDone);
    }

    [RelayCommand]
    private void IgnoreVersion(DeviceItemViewModel row)
    {
        // A row without a match has no version to ignore, so the command does nothing.
        if (row.Match is null) return;
        if (!ConfirmDialog.Ask(Application.Current.MainWindow, Strings.MainWindow_IgnoreThisVersion,
                Strings.Ignore_VersionConfirm, Strings.Ignore_VersionDetail, Strings.Ignore_VersionButton))
            return;
        var ignore = new IgnoreList();
        foreach (var hmd5 in Hashes(row)) ignore.IgnoreVersion(hmd5, row.Match.Version, row.Name);
        Withdraw(row, Strings.Ignore_VersionDone);
    }

    /// <summary>
    /// Hashes are compared without regard to case, so instances that differ only in letter case are
    /// ignored once.
    /// </summary>
    private static IEnumerable<string> Hashes(DeviceItemViewModel row) =>
        row.Instances.Select(d => d.Hmd5).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Puts the row back without its offer, as the next scan will list it, saying why.</summary>
    private void Withdraw(DeviceItemViewModel row, string done)
    {
        // A new row built with no match has no offer, as the next scan will list it. The old row
        // is swapped out by reference, and Replace re-sorts the list and reattaches the change
        // handler.
        var plain = new DeviceItemViewModel(row.Instances, null) { InstallStatus = done };
        DeviceRows.Replace(_allDevices, Devices, _allDevices.Select(d => ReferenceEquals(d, row) ? plain : d), OnDeviceChanged);
    }
}
