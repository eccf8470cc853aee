using CommunityToolkit.Mvvm.ComponentModel;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// UI state for one device row. Each instance keeps its own progress, so downloading one device's
/// driver does not block the next one.
/// </summary>
public sealed partial class DeviceItemViewModel : ObservableObject
{
    /// <summary>
    /// Match may be null. The instance list must not be empty.
    /// </summary>
    public DeviceItemViewModel(IReadOnlyList<ScannedDevice> instances, DriverMatch? match)
    {
        // The list is kept as passed, so InstanceCount and the grouping members follow whatever
        // the caller handed in.
        Instances = instances;
        // Requires at least one instance. An empty list throws here. The first entry is the one
        // every single-device property reads.
        Device    = instances[0];
        Match     = match;
    }

    /// <summary>Every device this row stands for — one, or several that share a very specific hardware ID.</summary>
    public IReadOnlyList<ScannedDevice> Instances { get; }

    /// <summary>The representative one, kept for everything else that already reads <see cref="Device"/>.</summary>
    public ScannedDevice Device { get; }

    /// <summary>
    /// Null when the catalogue had no match. Every member that reads it falls back to the scanned
    /// device's own fields or to an empty string.
    /// </summary>
    public DriverMatch? Match { get; }

    /// <summary>
    /// How many separate devices this row stands for. Two different keyboard models report the same
    /// exact hardware ID and decode to the same driver, so they land here together.
    /// </summary>
    public int InstanceCount => Instances.Count;

    /// <summary>True when the row covers more than one device — worth saying so in the detail.</summary>
    public bool IsGrouped => InstanceCount > 1;

    /// <summary>"2 devices" — printed next to a grouped row's name.</summary>
    public string InstanceBadge => string.Format(Strings.DeviceRow_InstanceBadge, InstanceCount);

    /// <summary>"2 devices" in the detail's subtitle, or the word for the one-device case.</summary>
    public string InstanceSummary => InstanceCount == 1
        ? Strings.DeviceRow_OneDevice
        : string.Format(Strings.DeviceRow_SeveralDevices, InstanceCount);

    /// <summary>
    /// The covered instances' exact hardware IDs, in order, without repeats. Installing any of them
    /// is the same install, so the detail names them all rather than only the representative's.
    /// </summary>
    public IReadOnlyList<string> InstanceHardwareIds => Instances
        .Select(d => d.HardwareIds.Count > 0 ? d.HardwareIds[0] : d.HardwareIdZero)
        .Where(id => id.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// The grouping rule's other half: two rows for the same exact hardware ID still stay apart when
    /// the driver actually installed differs. The inf path is the part that decides which driver packages
    /// get added, so it is always part of the key.
    /// </summary>
    public static string GroupKey(ScannedDevice device, DriverMatch? match) =>
        string.Join('|', device.Description, device.DriverVersion, device.DriverDate,
            device.InfPath, match?.FileMd5 ?? "", match?.Version ?? "");

    /// <summary>The catalogue's device name when we have a match, otherwise the inf's own description.</summary>
    public string Name => string.IsNullOrWhiteSpace(Match?.DeviceDescription)
        ? (string.IsNullOrWhiteSpace(Device.FriendlyName)
            ? (string.IsNullOrWhiteSpace(Device.Description) ? Device.HardwareIdZero : Device.Description)
            : Device.FriendlyName)
        : Match!.DeviceDescription;

    /// <summary>The catalogue's maker when we have a match, otherwise whatever the inf declared.</summary>
    public string Manufacturer => string.IsNullOrWhiteSpace(Match?.Manufacturer) ? Device.Manufacturer : Match!.Manufacturer;

    /// <summary>
    /// Falls back to the scanned class description when the catalogue has none.
    /// </summary>
    public string DeviceClass => string.IsNullOrWhiteSpace(Match?.DeviceClass) ? Device.ClassDescription : Match!.DeviceClass;

    /// <summary>
    /// Neither a driver version nor an inf path to read — nothing that says a driver is behind the device.
    /// </summary>
    private bool NothingReadable => Device.DriverVersion.Length == 0 && Device.InfPath.Length == 0;

    /// <summary>Windows says there is no driver for it at all (code 28).</summary>
    public bool IsMissingDriver => Device.HasNoDriver && NothingReadable;

    /// <summary>
    /// Windows left it disabled (code 22) while there is no driver record behind it — a device that was
    /// switched off with its driver already uninstalled. Nothing here can turn it back on, so the only
    /// useful thing to say is that there is no driver and where to get one.
    /// Code 22 with a driver still under it is a deliberate disable, and <see cref="Problem"/> is left
    /// to say exactly that.
    /// </summary>
    public bool IsDisabledWithoutDriver => Device.Problem == ConfigurationManager.CmProbDisabled && NothingReadable;

    /// <summary>
    /// The device has no driver record at all — either Windows says so (code 28) or it is switched off
    /// with its driver already uninstalled (code 22).
    /// </summary>
    public bool HasNoDriverInstalled => IsMissingDriver || IsDisabledWithoutDriver;

    /// <summary>
    /// Exact complement. A device is either without a driver record or has one.
    /// </summary>
    public bool HasDriverInstalled => !HasNoDriverInstalled;

    /// <summary>
    /// It has no driver right now. A driver only stops being missing when Windows has one working
    /// again, so once one is installed this is no longer true and the row goes back to describing
    /// itself the normal way.
    /// </summary>
    public bool ShowsNoDriverNow => HasNoDriverInstalled && !IsInstalled;

    /// <summary>
    /// The yellow marker is the clearest "needs attention" mark there is, so it is reserved for a
    /// device that is genuinely missing a driver — not one that simply is not part of the catalogue,
    /// which is routine (a steering wheel, a chipset stepping) and needs no more than its note.
    /// </summary>
    public bool ShowsYellowMark => IsMissingDriver && !IsInstalled;

    /// <summary>
    /// What its state reads as in the detail panel: maker and device class, or the no-driver sentence
    /// while the device has no driver.
    /// </summary>
    public string DetailSubtitle
    {
        // Blank parts are dropped before joining. Example: no maker and class "Mouse" gives just
        // "Mouse", with no separator.
        get
        {
            // The no-driver sentence is kept only until an install lands. After that, the row goes
            // back to maker and class.
            if (!ShowsNoDriverNow)
                return string.Join(" · ",
                    new[] { Manufacturer, DeviceClass }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // The same sentence whether it is missing or only switched off without one.
            return Strings.MainWindow_DetailNoDriver;
        }
    }

    /// <summary>
    /// The catalogue was asked and did not affirm this exact device — it is in no revision of it.
    /// Distinct from every other device that simply has nothing newer: those are settled.
    /// </summary>
    public bool IsNoDriverFound => State == DriverState.NoDriverFound;

    /// <summary>Shown against a device Windows says has no driver — or that is switched off without one.</summary>
    public string NoDriverLabel => HasNoDriverInstalled && !IsInstalled ? Strings.DeviceRow_NoDriver : "";

    /// <summary>
    /// Carried on the row, not only in the detail beside it — otherwise the one device that had
    /// nothing found showed nothing differently.
    /// </summary>
    public string NoneInCatalogueNote => IsNoDriverFound ? "  ·  " + Strings.DeviceRow_NoneInCatalogue : "";

    /// <summary>
    /// Sort key — the lists are built most-actionable-first, because a list whose order is "whatever
    /// the enumeration returned" leaves the one thing the tool is for somewhere in the middle. Devices
    /// that need a driver and have one on offer lead. Ones that are merely not in the catalogue come
    /// after everything else.
    /// </summary>
    public int ListOrder => IsMissingDriver && HasUpdate ? 0
        : HasUpdate ? 1
        : IsNoDriverFound ? 3
        : 2;

    /// <summary>
    /// These pass the scanned values through unchanged. An absent field is an empty string here,
    /// and only VersionSummary turns it into a dash.
    /// </summary>
    public string InstalledVersion => Device.DriverVersion;
    public string InstalledDate => Device.DriverDate;
    public string Provider => Device.Provider;
    public string InfName => Device.InfPath;
    /// <summary>
    /// Uses the first reported hardware ID, or HardwareIdZero when the device reported none.
    /// </summary>
    public string HardwareId => Device.HardwareIds.Count > 0 ? Device.HardwareIds[0] : Device.HardwareIdZero;

    // ---- availability (computed by the app against the downloaded catalogue) ----

    /// <summary>
    /// Whether the catalogue's offer is worth installing: always for a device with no driver
    /// (<see cref="IsMissingDriver"/>), otherwise only when it is an upgrade over what is installed.
    /// </summary>
    public bool HasUpdate
    {
        // InstallFailed and the disabled-without-driver case are checked before the catalogue.
        // Either one stops the offer whatever the match says.
        get
        {
            // A package that failed against this exact device is settled, not pending — otherwise the row
            // would go on offering the same failing package after every refresh.
            if (InstallFailed || IsDisabledWithoutDriver) return false;
            // A null match counts as no offer. Past this line, Match is non-null, which the lines
            // below rely on.
            if (!(Match?.UpdateAvailable ?? false)) return false;
            // Nothing installed at all is an install, not an update of one — the version comparison
            // below has nothing to compare against.
            if (IsMissingDriver) return true;
            // Only reached for a device that has a driver. The comparer decides using both
            // versions, both dates, the standard-driver flag and the OS build.
            return DriverVersionComparer.IsUpgrade(Device.DriverVersion, Device.DriverDate,
                                                   Match.Version, Match.DriverDateRaw, Device.IsStandardDriver,
                                                   OsVersion.Build);
        }
    }

    /// <summary>
    /// Sticky: once an install has failed against this device, <see cref="HasUpdate"/> stops offering it.
    /// </summary>
    public bool InstallFailed { get; private set; }

    /// <summary>
    /// Safe to call again, because repeat calls do nothing.
    /// </summary>
    public void NoteInstallFailed()
    {
        // InstallFailed is never reset, so every later call stops here.
        if (InstallFailed) return;   // OnPropertyChanged on every retry would repaint for nothing
        InstallFailed = true;
        // InstallFailed is a plain property, not generated, so every member that reads it,
        // directly or through HasUpdate, must be raised here by hand. Add any new dependent to
        // this list.
        OnPropertyChanged(nameof(InstallFailed));
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(CanOfferInstall));
        OnPropertyChanged(nameof(CanBeSelected));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(VersionSummary));
        OnPropertyChanged(nameof(IsOlderOffer));
        OnPropertyChanged(nameof(IsNoDriverFound));
        OnPropertyChanged(nameof(NoneInCatalogueNote));
        OnPropertyChanged(nameof(ListOrder));
        RefreshStages();
    }

    /// <summary>
    /// Windows Update sometimes offers an OLDER build of an installed driver — e.g. a 2024 Logitech
    /// unifying package over a 2025 one. Flagging it as an update is wrong and installing it is a
    /// downgrade, so it is shown and labelled as "older available" instead of being installable.
    /// Only meaningful when <see cref="HasUpdate"/> is false.
    /// </summary>
    public bool IsOlderOffer =>
        (Match?.UpdateAvailable ?? false) &&
        !HasUpdate &&
        BellaLor.Protocol.DriverVersionComparer.Compare(Match!.Version, Device.DriverVersion) < 0;

    /// <summary>
    /// These three are empty rather than null without a match. Callers test their length.
    /// </summary>
    public string AvailableVersion => Match?.Version ?? "";
    public string AvailableDate    => Match?.DriverDateRaw ?? "";
    /// <summary>
    /// The provider on offer is the catalogue's manufacturer field.
    /// </summary>
    public string AvailableProvider=> Match?.Manufacturer ?? "";

    /// <summary>
    /// Without a match, the row reads as unsigned.
    /// </summary>
    public bool IsSigned => Match?.IsSigned ?? false;

    /// <summary>True when the catalogue matched on the best-ranked hardware ID.</summary>
    public bool IsExactMatch => Match?.MatchedIdRank == 0;

    /// <summary>
    /// ClassDev is upper-cased first, so the class name's casing never matters. Any class not
    /// listed falls to Other.
    /// </summary>
    public DeviceCategory Category
    {
        // Classes seen in real-world machines that would otherwise fall to "Other":
        // FIRMWARE, SOFTWAREDEVICE, SOFTWARECOMPONENT, SECURITYDEVICES, HDC →Storage, COMPUTER →System,
        // PORTS →Usb, MONITOR →Display, HIDCLASS →Input.
        get => Device.ClassDev.ToUpperInvariant() switch
        {
            "DISPLAY" or "MONITOR" => DeviceCategory.Display,
            "MEDIA" or "SOUND" or "AUDIOENDPOINT" => DeviceCategory.Audio,
            "NET" or "NETCLIENT" or "NETSERVICE" or "NETTRANS" => DeviceCategory.Network,
            "CDROM" or "HDC" or "DISKDRIVE" or "FLOPPYDISK" or "SCSIADAPTER" or "VOLUME" or "VOLUMESNAPSHOT" => DeviceCategory.Storage,
            "PROCESSOR" or "COMPUTER" or "FIRMWARE" or "SYSTEM" or "SOFTWAREDEVICE" or "SOFTWARECOMPONENT" or "SECURITYDEVICES" => DeviceCategory.System,
            "MOUSE" or "HIDCLASS" or "KEYBOARD" or "TOUCHSCREEN" => DeviceCategory.Input,
            "PORTS" or "USB" or "USBDEVICE" => DeviceCategory.Usb,
            "PRINTER" or "PRINTQUEUE" => DeviceCategory.Printer,
            "IMAGE" or "CAMERA" => DeviceCategory.Camera,
            "BLUETOOTH" => DeviceCategory.Bluetooth,
            "BATTERY" => DeviceCategory.Battery,
            _ => DeviceCategory.Other,
        };
    }

    /// <summary>
    /// The order of the checks is the rule. Disabled outranks everything, including a device with
    /// no driver record, so such a row reads Disabled. Inside the no-driver branch, a finished
    /// install wins over a refusal, and a refusal wins over a fresh offer.
    /// </summary>
    public DriverState State
    {
        get
        {
            // A disabled device is one decision an automatic install has no business overruling.
            if (Device.Problem == ConfigurationManager.CmProbDisabled) return DriverState.Disabled;

            // "No driver" is only true until a driver lands, so once a package is installed it stops
            // being the true description of this device.
            if (IsMissingDriver)
            {
                if (IsInstalled) return DriverState.Installed;
                // Nothing to install, tried and refused: the same package has to stop being offered.
                if (NoChangeNeeded) return DriverState.NoChangeNeeded;
                // An offer for a device with no driver is split by signature, like an ordinary
                // update.
                if (HasUpdate) return IsSigned ? DriverState.MissingDriver : DriverState.Unsigned;
                // With nothing offered, a past failure reads as Problem. Otherwise the catalogue
                // simply had nothing for it.
                return InstallFailed ? DriverState.Problem : DriverState.NoDriverFound;
            }

            // Any nonzero problem code other than disabled outranks Installed. A device that still
            // reports a problem after the install keeps reading as Problem.
            if (Device.Problem != 0) return DriverState.Problem;
            if (IsInstalled)         return DriverState.Installed;
            if (NoChangeNeeded)       return DriverState.NoChangeNeeded;
            // No offer left, for whatever reason, means Current.
            if (!HasUpdate)          return DriverState.Current;
            // Signature is shown once, as a badge, instead of thrice in the version line.
            return IsSigned ? DriverState.UpdateAvailable : DriverState.Unsigned;
        }
    }

    // ---- per-device activity ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadStatus))]
    private bool   _isDownloading;
    /// <summary>
    /// Set by whoever runs the download. Nothing in this class reads it.
    /// </summary>
    [ObservableProperty] private bool   _isCancellable;
    /// <summary>
    /// Set by the caller. This class does not constrain its range.
    /// </summary>
    [ObservableProperty] private double _downloadProgress;
    /// <summary>
    /// Starts true and stays so until a download reports that its size is unknown.
    /// </summary>
    [ObservableProperty] private bool   _isProgressKnown = true;
    /// <summary>
    /// An empty status hides the activity block. Its notifications keep HasActivity and
    /// ShowDownloadStatus in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivity))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadStatus))]
    private string _downloadStatus = "";
    /// <summary>
    /// A nonempty path counts as downloaded, even after the driver is installed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDownloaded))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadStatus))]
    private string _downloadedPath = "";

    /// <summary>
    /// Installing shares the row badge with downloading. Installing wins whenever both are true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool   _isInstalling;
    /// <summary>
    /// Also drives SuccessDetail when there is no available version.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivity))]
    [NotifyPropertyChangedFor(nameof(ShowPlainInstallStatus))]
    [NotifyPropertyChangedFor(nameof(SuccessDetail))]
    private string _installStatus = "";
    /// <summary>
    /// Keeps the activity block visible even before any status text arrives.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivity))]
    private bool   _showInstallProgress;
    /// <summary>
    /// An empty value falls back to the plain Installing label without a clock.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    private string _installElapsed = "";
    /// <summary>
    /// Turning IsInstalled on flips the no-driver wording, the outcome line and the selectability
    /// at once. Any new member that reads IsInstalled has to be added here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State))]
    [NotifyPropertyChangedFor(nameof(NoDriverLabel))]
    [NotifyPropertyChangedFor(nameof(VersionSummary))]
    [NotifyPropertyChangedFor(nameof(ShowsNoDriverNow))]
    [NotifyPropertyChangedFor(nameof(ShowsYellowMark))]
    [NotifyPropertyChangedFor(nameof(DetailSubtitle))]
    [NotifyPropertyChangedFor(nameof(OutcomeLine))]
    [NotifyPropertyChangedFor(nameof(HasOutcomeLine))]
    [NotifyPropertyChangedFor(nameof(CanOfferInstall))]
    [NotifyPropertyChangedFor(nameof(CanBeSelected))]
    private bool   _isInstalled;

    /// <summary>
    /// Cleared by ClearSelectionIfUseless once the row has nothing left to install.
    /// </summary>
    [ObservableProperty] private bool   _isSelected;

    /// <summary>
    /// Stages, HasStages and ShowPlainInstallStatus read DownloadedPath but are not in its
    /// attribute list. This hook raises them instead.
    /// </summary>
    partial void OnDownloadedPathChanged(string value) => RefreshStages();

    /// <summary>
    /// Same for IsInstalled. Stages are not in its generated notifications, so they are refreshed
    /// here.
    /// </summary>
    partial void OnIsInstalledChanged(bool value) => RefreshStages();

    /// <summary>
    /// On the row's label, because this is the state it is actually in for most of an install — and
    /// switching between "Downloading" and "Installing" twice a minute reads as a status flapping
    /// rather than as what is happening.
    /// </summary>
    public string BadgeText => IsInstalling ? InstallingText : IsDownloading ? Strings.DeviceRow_Downloading : "";
    /// <summary>
    /// True while either activity is running.
    /// </summary>
    public bool   IsBusy => IsInstalling || IsDownloading;

    /// <summary>The Installing label on the row — with the stopwatch when <see cref="InstallElapsed"/> carries one.</summary>
    private string InstallingText => InstallElapsed.Length > 0
        ? string.Format(Strings.DeviceRow_InstallingWithClock, InstallElapsed)
        : Strings.DeviceRow_Installing;

    /// <summary>
    /// The row's result line — what the install came to, written into it where the offer it answered
    /// had stood instead of in a readout that disappears with the selection. Empty while the driver
    /// is still being offered, and also when it is current but nothing is asking for it.
    /// </summary>
    public string OutcomeLine
    {
        get
        {
            // A completed install wins over a refusal. Without an available version, it falls
            // through to the refusal check.
            if (IsInstalled && AvailableVersion.Length > 0) return string.Format(Strings.DeviceRow_NowRunning, AvailableVersion);
            return NoChangeNeeded ? Strings.DeviceRow_WindowsKeptItsDriver : "";
        }
    }

    /// <summary>
    /// True whenever OutcomeLine has text.
    /// </summary>
    public bool HasOutcomeLine => OutcomeLine.Length > 0;

    /// <summary>
    /// What the detail shows once a package has gone through — the version and the outcome on one
    /// line (<c>Driver 18.0.7.0 installed successfully and is running now</c>), the restart noted
    /// inside it when the package asked for one rather than as a second line. The stage checkmarks
    /// still say <b>how</b> far it got; this says <b>what it amounts to</b>, which those did not.
    /// </summary>
    public string SuccessDetail
    {
        get
        {
            // Without a catalogue version, there is nothing to format, so the raw install status
            // is shown as it stands.
            if (AvailableVersion.Length == 0) return InstallStatus;
            return string.Format(
                RestartRequired ? Strings.DeviceRow_NowRunningRestartNeeded : Strings.DeviceRow_NowRunningNoRestart,
                AvailableVersion);
        }
    }

    /// <summary>
    /// A package that asked for a restart — the installer does not impose it, but the driver only
    /// settles once the machine has been rebooted, so the detail says so rather than presenting a
    /// finished install as a finished job.
    /// </summary>
    public bool RestartRequired { get; private set; }

    /// <summary>
    /// One-way. Nothing here clears it, and only SuccessDetail depends on it.
    /// </summary>
    public void NoteRestartRequired()
    {
        RestartRequired = true;
        OnPropertyChanged(nameof(RestartRequired));
        OnPropertyChanged(nameof(SuccessDetail));
    }

    /// <summary>
    /// The tool asked for the driver and there is nothing to install — the companion to
    /// <see cref="InstallFailed"/>. Moves the device to <see cref="DriverState.NoChangeNeeded"/>, where
    /// the row reads as done and stops being something the user goes back for.
    /// </summary>
    public bool NoChangeNeeded { get; private set; }

    /// <summary>
    /// Marks the device as needing nothing, and notifies the outcome line.
    /// </summary>
    public void NoteNoChangeNeeded()
    {
        // Set before NoteInstallFailed, so the State and Stages-related notifications raised there
        // already see NoChangeNeeded as true.
        NoChangeNeeded = true;
        // Goes through the failure path, so HasUpdate turns false and the same package stops being
        // offered after a refresh.
        NoteInstallFailed();
        OnPropertyChanged(nameof(NoChangeNeeded));
        OnPropertyChanged(nameof(OutcomeLine));
        OnPropertyChanged(nameof(HasOutcomeLine));
    }

    /// <summary>"18.0.3.0 → 18.0.6.0" or "installed → available" for the compact list.</summary>
    public string VersionSummary
    {
        get
        {
            // A device with no driver has nothing installed to show — only what is on offer.
            if (HasNoDriverInstalled && !IsInstalled)
                return HasUpdate && AvailableVersion.Length > 0 ? "  →  " + AvailableVersion : "";
            // No offer, or an offer without a version, falls back to what is installed. Absent
            // fields print as a dash.
            if (!HasUpdate || AvailableVersion.Length == 0)
                return $"{Blank(InstalledVersion)}  ·  {Blank(InstalledDate)}";

            // Showing the installed date both sides made every row read as "dated" even when
            // there was nothing to say; dates only appear when the versions are the same.
            return BellaLor.Protocol.DriverVersionComparer.Compare(AvailableVersion, InstalledVersion) != 0
                ? $"{Blank(InstalledVersion)}  →  {AvailableVersion}"
                : $"{Blank(InstalledVersion)}  ·  {Blank(InstalledDate)}  →  {Blank(AvailableDate)}";
        }
    }

    /// <summary>
    /// The detail panel's Download row is true once the driver is on disk — until then the same row
    /// used to say "Downloaded" while it was still in flight.
    /// </summary>
    public bool HasDownloaded => DownloadedPath.Length > 0;

    /// <summary>Shows or hides the whole "recent activity" block — a readout below an empty panel is noise.</summary>
    public bool HasActivity => DownloadStatus.Length > 0 || InstallStatus.Length > 0 || ShowInstallProgress;

    /// <summary>
    /// The panel's activity list as stages rather than free-text lines: what is wanted is "how far
    /// <b>this</b> one has got". Empty until there are at least two stages to show.
    /// </summary>
    public IReadOnlyList<InstallStageViewModel> Stages
    {
        get
        {
            // A new list is built on every read, so each notification hands the view fresh stage
            // objects. HasStages builds one too.
            var stages = new List<InstallStageViewModel>();
            // A refusal counts the download as done, even though DownloadedPath may be empty.
            if (HasDownloaded || IsInstalled || NoChangeNeeded)
                stages.Add(new InstallStageViewModel(Strings.DeviceRow_StageDownloaded, true, false));
            if (_restorePointMade)
                stages.Add(new InstallStageViewModel(Strings.DeviceRow_StageRestorePoint, true, false));
            if (IsInstalled)
                stages.Add(new InstallStageViewModel(Strings.DeviceRow_StageInstalled, true, true));
            else if (NoChangeNeeded)
                // Nothing to install, tried and refused: the sentence below the readout carries the
                // reason, the mark carries that the step ended.
                stages.Add(new InstallStageViewModel(Strings.DeviceRow_StageNoChangeNeeded, false, true));
            else if (InstallFailed)
                stages.Add(new InstallStageViewModel(Strings.DeviceRow_StageNotInstalled, false, true));

            // Example: a row with only Downloaded yields an empty list, and HasStages turns false.
            // Downloaded plus Installed yields both.
            if (stages.Count < 2) return [];   // one stage says nothing the sentence below it doesn't
            // Every stage except the last is marked as having a successor. The last one never is.
            for (var i = 0; i < stages.Count - 1; i++) stages[i].HasNext = true;
            return stages;
        }
    }

    /// <summary>
    /// Rebuilds Stages just to count it.
    /// </summary>
    public bool HasStages => Stages.Count > 0;

    /// <summary>
    /// A row that has nothing to install is display-only — clickable only by accident, and the
    /// selection bar's count must not treat it as something the user can act on.
    /// </summary>
    public bool CanOfferInstall => HasUpdate && !IsInstalled && !NoChangeNeeded;

    /// <summary>
    /// What the list's click handling consults to keep a display-only row out of the selection and
    /// out of the selection count.
    /// </summary>
    public bool CanBeSelected => CanOfferInstall;

    /// <summary>Clears a stale checkbox once there is nothing left to install on this row.</summary>
    public void ClearSelectionIfUseless()
    {
        // Only clears a selection and never sets one. The generated setter raises IsSelected only
        // when the value changes.
        if (IsSelected && !CanBeSelected) IsSelected = false;
    }

    /// <summary>
    /// The plain reason-as-status line under a row with nothing to install, so a row that has just
    /// failed still says why.
    /// </summary>
    public bool ShowPlainInstallStatus => !IsInstalled && InstallStatus.Length > 0;

    /// <summary>
    /// The Download readout only while it carries information — either still running, or not yet
    /// finished. A finished download under a driver that is already installed shows nothing
    /// (a past download leaves <c>DownloadedPath</c> behind).
    /// </summary>
    public bool ShowDownloadStatus => DownloadStatus.Length > 0 && (!HasDownloaded || IsDownloading);

    /// <summary>
    /// Whether a restore point was made before anything was written to the machine. Tracked here
    /// because <see cref="Stages"/> is computed from fields.
    /// </summary>
    private bool _restorePointMade;

    /// <summary>
    /// One-way, like the other Note methods. The field is not observable, so the stages are raised
    /// by hand.
    /// </summary>
    public void NoteRestorePoint()
    {
        _restorePointMade = true;
        RefreshStages();
    }

    /// <summary>
    /// The stage-derived members are raised together, because none of them is a generated property.
    /// </summary>
    private void RefreshStages()
    {
        OnPropertyChanged(nameof(Stages));
        OnPropertyChanged(nameof(HasStages));
        OnPropertyChanged(nameof(ShowPlainInstallStatus));
    }

    /// <summary>
    /// How this driver has worked for other people elsewhere — drives the compact bar in the column.
    /// Null without a catalogue match or without statistics for it.
    /// </summary>
    public ReliabilityStats? Reliability => Match?.Reliability;

    /// <summary>True when there is a track record worth showing (rather than "not enough data").</summary>
    public bool HasReliability => Reliability is { TotalInstalls: > 0 };

    /// <summary>0–100, for the bar's width.</summary>
    public double SuccessPercent => Reliability is { TotalInstalls: > 0 } r
        ? 100.0 * r.InstallOk / r.TotalInstalls : 0;

    /// <summary>"96% of 1,204 installs" — what the hover says when there is something to say.</summary>
    public string ReliabilityText => Reliability is { TotalInstalls: > 0 } r
        ? string.Format(Strings.DeviceRow_Reliability, r.InstallOk.ToString("N0"), r.TotalInstalls.ToString("N0"))
        : Strings.DeviceRow_NoReliability;

    /// <summary>Dashes for an absent field, never an empty gap.</summary>
    private static string Blank(string value) => value.Length == 0 ? "—" : value;
}
