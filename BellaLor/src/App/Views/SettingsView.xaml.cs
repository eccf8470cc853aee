/*
 * Code-behind for the settings page: it shows the licence standing, a one-line updater status with
 * an action link, how long ago the account was checked, and the list of PCs (seats) on the licence
 * with rename and release actions. On load it subscribes to the window's data context and
 * refreshes everything. Becoming visible refreshes again and resumes any pending update poll, and
 * hiding stops the poll. An update request is time-stamped, handed to the updater, then re-read
 * every five seconds by a dispatcher timer until the line settles. Seats are fetched with the
 * stored token and machine id into _seats, and every redraw rebuilds the rows from that list, with
 * _renaming marking the single row that shows the name editor.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BellaLor.App.ViewModels;
using BellaLor.Core;
using BellaLor.Protocol;
using BellaLor.Updating;

namespace BellaLor.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Passed to UpdateLine.Decide as the allowed wait. ShowUpdateLine also keeps polling a
    /// Downloading line until twice this (six minutes) has passed since the click.
    /// </summary>
    private static readonly TimeSpan UpdatePatience = TimeSpan.FromMinutes(3);
    /// <summary>
    /// One HttpClient shared by every instance and handed to SupportViewModel and to each
    /// AccountApiClient.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Remembered so Watch can unhook the old data context before hooking a new one, so a repeated
    /// Loaded never leaves two subscriptions.
    /// </summary>
    private INotifyPropertyChanged? _watching;

    /// <summary>
    /// Non-null while a requested check is being polled. It is cleared when the line settles or
    /// when the updater refuses the request.
    /// </summary>
    private DateTime? _updateRequestedUtc;    
    /// <summary>
    /// Last line state shown. It stops the tick-by-tick logging of an unchanged state, and
    /// UpdateLink_Click uses it to pick what the link does.
    /// </summary>
    private UpdateLineState _updateShown;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Set when the updater refuses a check or the line reads NoAnswer. It turns the default line
    /// into a pointer to the website, and it is reset when the view is hidden.
    /// </summary>
    private bool _updateCouldNotStart;
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Last non-empty seat list from the server. An empty or failed fetch leaves it unchanged.
    /// </summary>
    private IReadOnlyList<LicenceSeat> _seats = [];
    /// <summary>
    /// Seat id whose row shows the name editor, or null when no row is being edited.
    /// </summary>
    private long? _renaming;

    public SettingsView()
    {
        InitializeComponent();
        // Watch waits for Loaded because Window.GetWindow finds no window until the control is in
        // one.
        Loaded += (_, _) => { Watch(); Refresh(); };
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                Refresh();
                // A check still pending is polled again.
                if (_updateRequestedUtc is not null && _updateTimer is not null) { _updateTimer.Tick += UpdateTimer_Tick; _updateTimer.Start(); }
                return;
            }
            // Hiding stops the timer but keeps _updateRequestedUtc, so the poll resumes when the
            // page is shown again.
            StopUpdateTimer();
            _updateCouldNotStart = false;
        };
    }

    private void Watch()
    {
        if (_watching is not null) _watching.PropertyChanged -= OnModelChanged;
        _watching = Window.GetWindow(this)?.DataContext as INotifyPropertyChanged;
        if (_watching is not null) _watching.PropertyChanged += OnModelChanged;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it is handled like an IsPro
        // change. Any other named property is ignored.
        if (e.PropertyName is not nameof(MainViewModel.IsPro) and not null) return;
        ShowLicence();
        // Seats are re-fetched only while visible, since each fetch is a network call. Refresh
        // fetches them anyway when the page is shown.
        if (IsVisible) _ = ShowSeatsAsync();
    }

    private void Refresh()
    {
        ShowLicence();
        var trouble = UpdaterPresence.Trouble;
        UpdateTrouble.Text = trouble ?? "";
        // A null trouble text collapses the strip.
        UpdateTroubleStrip.Visibility = trouble is null ? Visibility.Collapsed : Visibility.Visible;
        ShowUpdateLine();
        ShowLastChecked();          
        _ = ShowSeatsAsync();
    }
    private void ShowLicence()
    {
        var entitlement = AccountStore.LoadEntitlement();
        var licence = AccountStore.LoadLicence();
        var standing = AccountStore.Standing(entitlement, licence);
        var limit = new FreeTierLimit(null, null);
        var badge = EntitlementBadge.Describe(standing.IsPro, standing.EndsOn, limit.PerDay, limit.PerMonth);

        LicenceHeadline.Text = badge.IsPro ? Strings.SettingsView_LicencePro : Strings.SettingsView_LicenceFree;
        LicenceDetail.Text = badge.Explanation;   
        // For Pro, the licence WindowState picks the button: "lifetime" gives the yours text,
        // "none" offers a new purchase, and anything else, including no licence at all, offers
        // more. Free users see the licences text.
        LicenceButton.Content = badge.IsPro
            ? licence?.WindowState switch
            {
                "lifetime" => Strings.SettingsView_LicenceYours,
                "none" => Strings.SettingsView_LicenceBuyNew,
                _ => Strings.SettingsView_LicenceBuyMore
            }
            : Strings.SettingsView_LicenceSeeLicences;
    }

    private void Licences_Click(object sender, RoutedEventArgs e)
    {
        // When a partner purchase route opens, the store dialog is skipped.
        if (PartnerDoors.OpenPurchaseInstead("settings")) return;    
        new LicenceStoreDialog("settings") { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    { if (Window.GetWindow(this)?.DataContext is MainViewModel model) model.RequestSignIn(); }

    private async void ContactUs_Click(object sender, RoutedEventArgs e)
    {
        // The partner's own support page stands in for the form when support is the partner's.
        if (PartnerDoors.OpenContactInstead()) return;
        var support = new SupportViewModel(Http);
        // The open conversation is shown as the server has it now (answered, closed).
        await support.RefreshAsync();
        new ContactDialog(support) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void ShowUpdateLine()
    {
        var updater = UpdateState.ReadUpdater();
        var line = UpdateLine.Decide(updater, _updateRequestedUtc, DateTime.UtcNow, UpdatePatience);

        // Logging only on a change keeps the five-second ticks from repeating the same line in the
        // log.
        if (line != _updateShown)
        {
            AppLog.Info(LogArea.UI, $"update line: {line}" + (updater is null
                ? " (no updater snapshot)"
                : $" - updater says '{updater.Doing}' at {updater.AtUtc:HH:mm:ss} UTC"
                  + (updater.StagedVersion is { Length: > 0 } v ? $", staged {v}" : "")
                  + (updater.ConsecutiveFailures > 0 ? $", {updater.ConsecutiveFailures} failure(s) in a row" : "")));  
            _updateShown = line;
        }
        // With a request pending, polling stops once the line leaves Checking. A Downloading line
        // keeps polling until twice the patience: clicked at 0:00 and still downloading at 4:00 it
        // goes on, but at 6:00 it stops.
        if (_updateRequestedUtc is { } asked)
        {
            if (line != UpdateLineState.Checking)
            {
                if (line != UpdateLineState.Downloading || DateTime.UtcNow - asked >= UpdatePatience + UpdatePatience)
                {
                    _updateRequestedUtc = null;
                    StopUpdateTimer();
                }
                // NoAnswer marks the check as not started, so the Idle lines that follow offer the
                // website.
                if (line == UpdateLineState.NoAnswer) _updateCouldNotStart = true;
            }
        }

        // The default arm covers Idle and any other state. Its wording depends on whether the last
        // request could start.
        var (sentence, word) = line switch
        {
            UpdateLineState.Checking => (Strings.SettingsView_HowUpdatesWork, Strings.SettingsView_UpdateChecking),

            UpdateLineState.UpToDate => (
                Strings.Updates_UpToDate + " " + string.Format(Strings.SettingsView_AccountChecked,
                    MainViewModel.DescribeMid(DateTime.UtcNow - (updater?.AtUtc ?? DateTime.UtcNow))),
                Strings.SettingsView_UpdateCheckAgain),

            UpdateLineState.Downloading => (Strings.Updates_Downloading, Strings.SettingsView_UpdateChecking),

            UpdateLineState.Ready => (string.Format(Strings.Updates_Ready, updater?.StagedVersion ?? ""), Strings.SettingsView_UpdateInstallNow),

            UpdateLineState.CouldNotDownload => (Strings.Updates_CouldNotDownload, Strings.SettingsView_UpdateOpenWebsite),
            UpdateLineState.NoAnswer => (Strings.Updates_CouldNotStartCheck, Strings.SettingsView_UpdateOpenWebsite),     
            _ => _updateCouldNotStart
                ? (Strings.Updates_CouldNotStartCheck, Strings.SettingsView_UpdateOpenWebsite)
                : (Strings.SettingsView_HowUpdatesWork, Strings.SettingsView_UpdateCheckNow)
        };
        UpdateSentence.Text = sentence;
        UpdateDot.Text = "  ·  ";
        UpdateLinkText.Text = word;
        // Disabled while checking or downloading so a second request cannot be sent mid-check.
        UpdateLink.IsEnabled = line is not (UpdateLineState.Checking or UpdateLineState.Downloading);
    }

    private void UpdateLink_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the state the user last saw, not on a fresh decision.
        switch (_updateShown)
        {
            case UpdateLineState.Ready:
                // If the updater will not take the apply request, the website is opened instead.
                if (!UpdaterPresence.RequestApply()) OpenWebsite();
                return;
            case UpdateLineState.CouldNotDownload or UpdateLineState.NoAnswer:
                OpenWebsite(); return;
            case UpdateLineState.Idle:
                // After a failed start, Idle sends the user to the website rather than retrying.
                // Every other case falls through to a new check.
                if (_updateCouldNotStart) { OpenWebsite(); return; }
                break;
        }
        // Stamped before ShowUpdateLine so Decide sees the pending request.
        _updateRequestedUtc = DateTime.UtcNow;
        _updateCouldNotStart = !UpdaterPresence.RequestCheck();
        // A refused request clears the stamp so nothing polls.
        if (_updateCouldNotStart) _updateRequestedUtc = null;
        ShowUpdateLine();
        if (_updateCouldNotStart) return;

        // The timer is created once and reused. Removing the handler before adding it leaves
        // exactly one subscription, even if the visibility handler already added it.
        _updateTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = UpdateEvery };
        _updateTimer.Tick -= UpdateTimer_Tick;
        _updateTimer.Tick += UpdateTimer_Tick;
        _updateTimer.Start();
    }

    private void UpdateTimer_Tick(object? sender, EventArgs e) => ShowUpdateLine();
    private void StopUpdateTimer()
    {
        if (_updateTimer is null) return;
        _updateTimer.Stop();
        // Unhooking as well as stopping pairs with the handler re-added when the page becomes
        // visible.
        _updateTimer.Tick -= UpdateTimer_Tick;
    }
    private static void OpenWebsite()
    {
        AppLog.Info(LogArea.UI, "opening the download page from the update line");
        // UseShellExecute is needed for a URL to open in the default browser.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://downloads.example/download") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { AppLog.Warn(LogArea.UI, "the download page could not be opened: " + ex.Message); }
    }

    private void ShowLastChecked()
    {
        AccountRefreshText.Text = Strings.SettingsView_AccountRefresh;
        var accountChecked = AccountStore.LoadEntitlement()?.CheckedUtc;
        var licenceChecked = AccountStore.LoadLicence()?.CheckedUtc;
        // Picks the later of two nullable times, or whichever one exists. Account 10:00 and
        // licence 10:05 gives 10:05; both null gives an empty age text.
        var latest = accountChecked is null ? licenceChecked : licenceChecked is null ? accountChecked : accountChecked > licenceChecked ? accountChecked : licenceChecked;
        AccountCheckedAge.Text = latest is { } at
            ? string.Format(Strings.SettingsView_AccountChecked, MainViewModel.DescribeMid(DateTime.UtcNow - at)) + "  ·  "
            : "";
    }
    private async void RefreshAccount_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is not MainViewModel model) return;
        // The link is disabled and its text blanked during the refresh. The finally block restores
        // it and redraws whether or not the refresh threw.
        AccountCheckedAge.Text = Strings.SettingsView_AccountChecking;
        AccountRefreshText.Text = "";
        AccountRefreshLink.IsEnabled = false;
        AppLog.Info(LogArea.Licence, "the account and this PC's licence were refreshed by hand");
        try { await model.RefreshAccountAsync(); }
        catch (Exception ex) { AppLog.Warn(LogArea.Licence, "the account refresh failed: " + ex.Message); }
        finally { AccountRefreshLink.IsEnabled = true; ShowLicence(); ShowLastChecked(); }
    }

    private async Task ShowSeatsAsync()
    {
        // Both are hidden first, so a missing token, an offline error or an empty answer leaves
        // the section hidden.
        SeatsPanel.Visibility = Visibility.Collapsed;
        SeatsMessage.Visibility = Visibility.Collapsed;

        var token = AccountStore.LoadEntitlement()?.Token;
        // No token means no signed-in account, so there are no seats to ask about.
        if (string.IsNullOrEmpty(token)) return;       

        var machineId = MachineIdentity.GetOrCreate().ComputerId;
        IReadOnlyList<LicenceSeat> seats;
        try
        {
            seats = await new AccountApiClient(Http).SeatsAsync(token, machineId);
        }
        catch (HttpRequestException)
        {
            return;    
        }
        // An empty answer keeps the previous _seats.
        if (seats.Count == 0) return;

        _seats = seats;
        DrawSeats();
    }

    private void DrawSeats()
    {
        if (_seats.Count == 0) return;   
        var first = _seats[0];
        // The first seat's Seats value is read as the licence's limit, and int.MaxValue selects
        // the unlimited wording. Two PCs on a three-seat licence formats the headline with 2 and
        // 3.
        SeatsHeadline.Text = first.Seats == int.MaxValue
            ? string.Format(Strings.SettingsView_SeatsHeadlineUnlimited, _seats.Count)
            : string.Format(Strings.SettingsView_SeatsHeadline, _seats.Count, first.Seats);
        SeatsHint.Text = Strings.SettingsView_SeatsHint;   
        // Rows are rebuilt on every draw. IsEditing is true only for the row matching _renaming.
        SeatsList.ItemsSource = _seats
            .Select(seat => new SeatRow
            {
                SeatId = seat.SeatId,
                Title = TitleFor(seat),
                Detail = Describe(seat),
                IsThisPc = seat.IsThisPc,  
                IsEditing = _renaming == seat.SeatId,   
                EditingName = seat.SeatName ?? ""
            })
            .ToList();
        SeatsPanel.Visibility = Visibility.Visible;
    }

    private static string TitleFor(LicenceSeat seat)
    {
        // An empty label counts as no label, and such seats are titled by ShortId.
        var named = seat.Label is { Length: > 0 } ? seat.Label : null;   
        if (named is null)
            return string.Format(seat.IsThisPc ? Strings.SettingsView_SeatThisPc : Strings.SettingsView_SeatOtherPc, seat.ShortId);  
        return seat.IsThisPc ? string.Format(Strings.SettingsView_SeatThisPcNamed, named) : named;  
    }

    private static string Describe(LicenceSeat seat)
    {
        // The trimmed machine text is shown only when the seat also has a non-empty SeatName.
        var name = seat.SeatName is { Length: > 0 } && seat.SeatMachine is { Length: > 0 } machine
            ? machine.Trim()
            : null;

        // A seat never seen since it was claimed shows its activation date instead.
        if (seat.LastSeenUtc is not { } lastUsed)
        {
            var activated = string.Format(Strings.SettingsView_SeatActivated, Dates.InSentence(seat.ClaimedUtc.ToLocalTime()));
            return name is null ? activated : name + " · " + activated;
        }

        // Whole days are truncated: 1.9 days is 1, which reads as yesterday. Zero or negative
        // reads as today, 2–19 and 20–29 use two day-count wordings, and 30 or more shows the
        // local date.
        var days = (int)(DateTime.UtcNow - lastUsed).TotalDays;
        var ago = days <= 0 ? Strings.SettingsView_SeatToday
            : days == 1 ? Strings.SettingsView_SeatYesterday
            : days < 20 ? string.Format(Strings.SettingsView_SeatDaysAgo, days)
            : days < 30 ? string.Format(Strings.SettingsView_SeatManyDaysAgo, days)
            : Dates.InSentence(lastUsed.ToLocalTime());
        var used = string.Format(Strings.SettingsView_SeatLastUsed, ago);
        return name is null ? used : name + " · " + used;
    }

    private void RenameSeat_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the seat id as a long.
        if (sender is not Button { Tag: long seatId }) return;
        _renaming = seatId;
        DrawSeats();
    }
    private void CancelSeatName_Click(object sender, RoutedEventArgs e)
    { _renaming = null; DrawSeats(); }   

    private void SeatName_Loaded(object? sender, RoutedEventArgs e)
    {
        // Only the editing row's box takes focus and selects its text.
        if (sender is not TextBox { DataContext: SeatRow { IsEditing: true } } box) return;   
        box.Focus();
        box.SelectAll();
    }

    private async void SeatName_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)   
    {
        if (sender is not TextBox { DataContext: SeatRow row }) return;
        if (e.Key == System.Windows.Input.Key.Escape)
        { e.Handled = true; _renaming = null; DrawSeats(); }   
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            // EditingName is SeatRow's only settable property, so it holds the text typed into the
            // box.
            await SaveSeatNameAsync(row.SeatId, row.EditingName);
        }
    }

    private async void SaveSeatName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long seatId } button || button.DataContext is not SeatRow row) return;
        await SaveSeatNameAsync(seatId, row.EditingName);
    }

    private async Task SaveSeatNameAsync(long seatId, string typed)
    {
        var token = AccountStore.LoadEntitlement()?.Token;
        if (string.IsNullOrEmpty(token)) return;

        var machineId = MachineIdentity.GetOrCreate().ComputerId;
        var theSeat = _seats.FirstOrDefault(s => s.SeatId == seatId);
        // These three descriptions are used only in the log lines.
        var whose = theSeat?.IsThisPc == true ? "THIS PC" : "another PC";    
        var was = theSeat?.SeatName is { Length: > 0 } current ? $"\"{current}\"" : "no name";
        var now = typed.Trim() is { Length: > 0 } wanted ? $"\"{wanted}\"" : "no name";

        // The editor closes before the server call, so on failure the typed name is not kept on
        // screen.
        _renaming = null;
        DrawSeats();     
        string? problem;
        try
        {
            // A null result means the rename succeeded; otherwise the result is the message to
            // show.
            problem = await new AccountApiClient(Http).RenameSeatAsync(token, seatId, typed, machineId);
        }
        catch (HttpRequestException)
        {
            // Offline becomes a message like any other refusal.
            problem = Strings.Api_Offline;
        }
        if (problem is not null)
        {
            AppLog.Warn(LogArea.Licence, $"could not set {whose}'s name to {now}: {problem}");
            SeatsMessage.Text = problem;
            SeatsMessage.Visibility = Visibility.Visible;
            return;
        }

        AppLog.Info(LogArea.Licence, $"renamed {whose} from {was} to {now}");
        SeatsMessage.Visibility = Visibility.Collapsed;
        // Re-fetching shows the name as the server stored it. ShowSeatsAsync also collapses the
        // message.
        await ShowSeatsAsync();     
    }

    private async void ReleaseSeat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: long seatId }) return;
        var token = AccountStore.LoadEntitlement()?.Token;
        if (string.IsNullOrEmpty(token)) return;

        var machineId = MachineIdentity.GetOrCreate().ComputerId;
        // Whether the seat is this PC is read from the rows on screen.
        var thisPc = (SeatsList.ItemsSource as System.Collections.Generic.IEnumerable<SeatRow>)
            ?.FirstOrDefault(row => row.SeatId == seatId)?.IsThisPc == true;    

        // Only releasing this PC asks for confirmation first.
        if (thisPc && !ConfirmDialog.Ask(Window.GetWindow(this),
                Strings.SettingsView_ReleaseThisTitle,
                Strings.SettingsView_ReleaseThisHeadline,
                Strings.SettingsView_ReleaseThisDetail,
                Strings.SettingsView_Release))
            return;

        SeatsMessage.Text = Strings.SettingsView_SeatReleasing;
        SeatsMessage.Visibility = Visibility.Visible;
        string? problem;
        try { problem = await new AccountApiClient(Http).ReleaseSeatAsync(token, seatId, machineId); }
        // Offline reads as the other seat calls report it.
        catch (HttpRequestException) { problem = Strings.Api_Offline; }
        if (problem is not null)
        {
            // The failure text replaces the releasing text in the still-visible message.
            SeatsMessage.Text = problem;   
            return;
        }
        AppLog.Info(LogArea.Licence, thisPc ? "released THIS PC from the licence" : "released another PC from this licence");
        // Releasing this PC drops the stored licence and tells the model, so the rest of the app
        // sees the change.
        if (thisPc) AccountStore.ForgetLicence();
        if (thisPc && Window.GetWindow(this)?.DataContext is MainViewModel model) model.NotifyAccountChanged();

        await ShowSeatsAsync();    
        // Set after the re-fetch because ShowSeatsAsync collapses SeatsMessage.
        SeatsMessage.Text = Strings.SettingsView_SeatReleased;
        SeatsMessage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Row model for the seat list. All values except EditingName are fixed at creation, and the
    /// edit box writes back into EditingName.
    /// </summary>
    private sealed class SeatRow
    {
        public long SeatId { get; init; }
        public bool IsThisPc { get; init; }
        public bool IsEditing { get; init; }
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        public string EditingName { get; set; } = "";
    }
}
