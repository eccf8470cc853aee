using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// Where one step of the scan sits - waiting, running, done. The scan pane draws one of these per step,
/// so the page says what it is doing in words instead of holding still.
/// </summary>
public sealed partial class ScanStepViewModel : ObservableObject
{
    [ObservableProperty] private string _label;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isRunning;

    public ScanStepViewModel(string label) => _label = label;
}

/// <summary>
/// One partner offer, with the screenshots its pane shows. <see cref="Offer"/> is the offer as it
/// came off the wire - the view binds the text straight to it.
/// </summary>
public sealed class MemberOfferRowViewModel : ObservableObject
{
    public MemberOfferRowViewModel(MemberOffer offer)
    {
        Offer = offer;
        Shots = Array.Empty<byte[]>();
    }

    /// <summary>The offer this row is.</summary>
    public MemberOffer Offer { get; }

    /// <summary>
    /// The screenshots of the offer, in the order the offer lists them.
    /// <para>Empty until they have been loaded.</para>
    /// </summary>
    public IReadOnlyList<byte[]> Shots { get; private set; }

    /// <summary>
    /// Only the first three shots have their own property; any beyond that are reachable through
    /// Shots alone.
    /// </summary>
    public byte[]? FrontShot => Shots.Count > 0 ? Shots[0] : null;
    public byte[]? MiddleShot => Shots.Count > 1 ? Shots[1] : null;
    public byte[]? BackShot => Shots.Count > 2 ? Shots[2] : null;
    public bool HasShots => Shots.Count > 0;

    internal void SetShots(IReadOnlyList<byte[]> shots)
    {
        Shots = shots;
        // The derived properties have no backing fields, so each is raised here by hand.
        OnPropertyChanged(nameof(Shots));
        OnPropertyChanged(nameof(FrontShot));
        OnPropertyChanged(nameof(MiddleShot));
        OnPropertyChanged(nameof(BackShot));
        OnPropertyChanged(nameof(HasShots));
    }
}

/// <summary>
/// The partner offers shown to members. Not shown when there are none.
/// <para>The offers are read from the back end and the last read is kept on disk, so the next run of
/// the app can show them again before a fresh read arrives. The screenshots are loaded only once the
/// page has been opened.</para>
/// </summary>
public sealed partial class MemberPricesViewModel : ObservableObject
{
    private readonly MemberOfferClient? _client;

    /// <summary>When the shown offers were read; null before the first successful read.</summary>
    private DateTime? _fetchedUtc;

    /// <summary>The account <see cref="_fetchedUtc"/> is for - the stored account's e-mail in lower case.</summary>
    private string? _fetchedFor;

    /// <summary>Whether the page has been opened - kept so a refresh started after that still makes its shots.</summary>
    private bool _shotsWanted;

    /// <summary>True while the shots of the offers being shown are being loaded.</summary>
    private bool _loadingShots;

    /// <summary>The offers being shown, in the order the back end gave them - empty until the first read.</summary>
    public ObservableCollection<MemberOfferRowViewModel> Offers { get; } = new();

    /// <summary>True when there is at least one offer to show.</summary>
    [ObservableProperty] private bool _isAvailable;

    /// <summary>
    /// True when this computer has a paid licence. Drives the subtitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    private bool _isPro;

    public MemberPricesViewModel(HttpClient http)
    {
        _client = new MemberOfferClient(http);
        // The kept offers are shown at once, before any read has been asked for.
        ShowKept();
    }

    /// <summary>
    /// A preview, with the offers given - the offers normally come from the back end.
    /// </summary>
    private MemberPricesViewModel(IEnumerable<(MemberOffer Offer, IReadOnlyList<byte[]> Shots)> sample)
    {
        foreach (var (offer, shots) in sample)
        {
            var row = new MemberOfferRowViewModel(offer);
            row.SetShots(shots);
            Offers.Add(row);
        }

        IsAvailable = Offers.Count > 0;
        // The preview reads as a paid licence unless WithPro says otherwise.
        IsPro = true;
    }

    internal MemberPricesViewModel WithPro(bool pro)
    {
        IsPro = pro;

        return this;
    }

    internal static MemberPricesViewModel Seeded(IEnumerable<(MemberOffer Offer, IReadOnlyList<byte[]> Shots)> sample)
        => new(sample);

    /// <summary>
    /// What the pane says under its title, which reads differently without a paid licence.
    /// </summary>
    public string Subtitle => IsPro ? Strings.MemberPrices_Subtitle : Strings.MemberPrices_SubtitleFree;

    // Which account the shown offers are for - the stored account's e-mail, trimmed and in lower case,
    // or null when nobody is signed in.
    private static string? AccountKey => AccountStore.Load()?.Email.Trim().ToLowerInvariant();

    /// <summary>
    /// The read that is being run, or null when none has been started. A new one is started only when
    /// none is still running.
    /// </summary>
    private Task? _refreshing;

    /// <inheritdoc cref="_refreshing"/>
    public Task RefreshAsync(bool opened = false)
    {
        var refreshing = _refreshing;

        // A read that has not come back yet is returned instead of starting a second one.
        if (refreshing is not null && !refreshing.IsCompleted)
        {
            return refreshing;
        }

        // RefreshNowAsync runs up to its first await before returning, so an early exit stores a
        // task that is already completed.
        return _refreshing = RefreshNowAsync(opened);
    }

    private async Task RefreshNowAsync(bool opened)
    {
        if (_client is null)
        {
            return;
        }

        // Where the policy turns the offers off, or support goes through partners, nothing is shown.
        if (AppPolicy.Current.MemberOffersMode == MemberOffersMode.None || AppPolicy.Current.SupportIsPartners)
        {
            // This is cleared so that a later refresh reads again once the policy allows offers.
            _fetchedUtc = null;
            Show(Array.Empty<MemberOffer>());
            return;
        }

        var account = AccountKey;

        // Outside an open, offers already read for this account are not read again.
        if (!opened && _fetchedUtc is not null && string.Equals(account, _fetchedFor, StringComparison.Ordinal))
        {
            return;
        }

        var offers = await _client.OffersAsync(MachineIdentity.StableComputerId, MachineMark.Current);

        // A read that could not be used shows the same as no offer at all.
        if (offers is null)
        {
            // The fetch time is cleared and the disk copy left as it was, so the next refresh
            // outside an open tries again.
            _fetchedUtc = null;
            Show(Array.Empty<MemberOffer>());
            return;
        }

        // Only a read that actually came back is kept for this account.
        _fetchedUtc = DateTime.UtcNow;
        _fetchedFor = account;

        if (offers.Count == 0)
        {
            // An empty read wipes the disk copy, so the next start does not bring back offers that
            // are gone.
            MoreAppsCache.ForgetOffers();
        }
        else
        {
            MoreAppsCache.SaveOffers(offers, account);

            // Cached pictures of shots no offer lists any more are dropped.
            MoreAppsCache.KeepOnly(offers.SelectMany(o => o.Screenshots ?? Array.Empty<MemberOfferShot>()).Select(s => s.Id));

            AppLog.Info(
                LogArea.MoreApps,
                $"more apps: {offers.Count} offer(s)");
        }

        // The pane is left alone when the read brought back exactly what is shown, so the same
        // pictures are not made again.
        if (!SameAsShown(offers))
        {
            Show(offers);
        }

        if (_shotsWanted)
        {
            await LoadShotsAsync();
        }
    }

    /// <summary>
    /// The page has been opened: tells the back end, reads the offers again and loads their screenshots.
    /// </summary>
    public async Task OpenedAsync()
    {
        // This reports the rows on the pane at the moment of opening, which may be the kept ones,
        // before the fresh read replaces them.
        ReportShown();

        // This is set before the refresh so that a read already running, and returned by
        // RefreshAsync, also loads shots when it finishes.
        _shotsWanted = true;

        await RefreshAsync(opened: true);
        // This covers reads that returned before loading, such as an unusable read. Rows already
        // complete are skipped, so running it after the refresh has loaded costs only the checks.
        await LoadShotsAsync();
    }

    /// <summary>
    /// Tells the back end the page has been opened and which offers are shown on it. Best-effort and
    /// never awaited.
    /// </summary>
    private void ReportShown()
    {
        if (_client is null)
        {
            return;
        }

        // These calls are not awaited, so the pane does not wait on them.
        _client.OpenedAsync(MachineIdentity.StableComputerId, MachineMark.Current);

        // The loop goes over a copy of the rows.
        foreach (var row in Offers.ToList())
        {
            _client.ShownAsync(row.Offer.MemberOfferId, MachineIdentity.StableComputerId, MachineMark.Current);
        }
    }

    /// <summary>
    /// Shows the offers the last run of the app left behind, until the fresh ones arrive - only when they
    /// are recent enough and were read for the account signed in now.
    /// </summary>
    private void ShowKept()
    {
        var saved = MoreAppsCache.LoadOffers();
        // A kept list older than ShowKeptFor is ignored; one read 25 hours ago is not shown. A
        // list kept while signed out is shown only while still signed out.
        if (saved is null || DateTime.UtcNow - saved.FetchedUtc > ShowKeptFor ||
            !string.Equals(saved.AccountKey, AccountKey, StringComparison.Ordinal))
        {
            return;
        }

        Show(saved.Offers);
    }

    /// <summary>
    /// Puts the offers on the pane, in order. A row keeps the screenshots already loaded for the same
    /// offer when its list of shots has not changed; the rest are left off until
    /// <see cref="LoadShotsAsync"/> has them.
    /// </summary>
    private void Show(IReadOnlyList<MemberOffer> offers)
    {
        // The map must be built before Clear, or the screenshots already loaded could not be
        // carried over to the new rows. The rows shown need distinct offer ids, because
        // ToDictionary throws on a repeated key.
        var shown = Offers.ToDictionary(r => r.Offer.MemberOfferId, r => r);

        Offers.Clear();

        foreach (var offer in offers)
        {
            var row = new MemberOfferRowViewModel(offer);
            if (shown.TryGetValue(offer.MemberOfferId, out var showing) && SameShots(showing.Offer, offer))
            {
                row.SetShots(showing.Shots);
            }

            Offers.Add(row);
        }

        IsAvailable = Offers.Count > 0;
    }

    /// <summary>
    /// Whether the read that just came back holds the offers already on the pane - the same ones, in
    /// the same order, with the same content - so putting the pane back would change nothing.
    /// </summary>
    private bool SameAsShown(IReadOnlyList<MemberOffer> offers)
    {
        if (Offers.Count != offers.Count)
        {
            return false;
        }

        // The offers are compared by their serialized JSON, so any difference in the written
        // properties, including order, counts as a change. The count check first spares the
        // serializing when lengths already differ.
        var shown = JsonSerializer.Serialize(Offers.Select(row => row.Offer).ToList());
        var read = JsonSerializer.Serialize(offers.ToList());
        return shown == read;
    }

    private static bool SameShots(MemberOffer a, MemberOffer b)
        => (a.Screenshots ?? Array.Empty<MemberOfferShot>()).Select(s => s.Id).SequenceEqual(
            (b.Screenshots ?? Array.Empty<MemberOfferShot>()).Select(s => s.Id));

    /// <summary>
    /// Loads the screenshots of every offer whose row does not have them yet, one shot at a time -
    /// from the cache when there, otherwise from the back end, storing each for the next run of the app.
    /// </summary>
    private async Task LoadShotsAsync()
    {
        if (_client is null || _loadingShots)
        {
            return;
        }

        // This is a single flag, not a wait: a call made while a load runs returns at once without
        // the shots.
        _loadingShots = true;

        try
        {
            // This works on a snapshot, because Show may replace the rows while a shot is awaited.
            foreach (var row in Offers.ToList())
            {
                var screenshots = row.Offer.Screenshots ?? Array.Empty<MemberOfferShot>();

                // Offers without shots, and rows that already have as many as listed, are left alone.
                if (screenshots.Length == 0 || row.Shots.Count == screenshots.Length)
                {
                    continue;
                }

                var pictures = new List<byte[]>(screenshots.Length);

                foreach (var shot in screenshots)
                {
                    var bytes = MoreAppsCache.Shot(shot);

                    // A shot not in the cache is asked for, and kept when it came back.
                    if (bytes is null)
                    {
                        bytes = await _client.ScreenshotAsync(shot.Id);
                        if (bytes is not null)
                        {
                            MoreAppsCache.SaveShot(shot, bytes);
                        }
                    }

                    // A shot that could not be had is left out, not held as a gap, so positions
                    // shift. For example, with three listed and the middle one missing, Shots
                    // holds two, MiddleShot shows the third listed, and BackShot is null.
                    if (bytes is not null)
                    {
                        pictures.Add(bytes);
                    }
                }

                row.SetShots(pictures);
            }
        }
        finally
        {
            _loadingShots = false;
        }
    }

    /// <summary>
    /// Buys the offer: opens the link the back end gives for this computer
    /// (<see cref="MemberOfferClient.ClickedAsync"/>) in the web browser. A link that could not be had
    /// opens the offer's own website instead.
    /// </summary>
    [RelayCommand]
    private async Task BuyAsync(MemberOfferRowViewModel? row)
    {
        if (row is null || _client is null)
        {
            return;
        }

        var offer = row.Offer;
        var link = await _client.ClickedAsync(offer.MemberOfferId, MachineIdentity.StableComputerId, MachineMark.Current);

        if (link is null)
        {
            AppLog.Warn(LogArea.MoreApps, $"member offer {offer.MemberOfferId} had no checkout link; opening its website");
        }

        AppLog.Info(LogArea.MoreApps, "member offer chosen: " + offer.Name + " at " + offer.PriceText);

        // Open drops a null or non-web address, so an offer with neither link nor website opens
        // nothing.
        Open(link ?? offer.WebsiteUrl);
    }

    /// <summary>Tells the back end and then opens the offer's website.</summary>
    [RelayCommand]
    private void OpenWebsite(MemberOfferRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        if (_client is not null)
        {
            _client.WebsiteAsync(row.Offer.MemberOfferId, MachineIdentity.StableComputerId, MachineMark.Current);
        }

        Open(row.Offer.WebsiteUrl);
    }

    private static readonly TimeSpan ShowKeptFor = TimeSpan.FromDays(1);

    internal static void Open(string? url)
    {
        // Only absolute http or https addresses are passed to the shell; anything else returns
        // without a message.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn(LogArea.MoreApps, "could not open the browser: " + ex.Message);
        }
    }
}
