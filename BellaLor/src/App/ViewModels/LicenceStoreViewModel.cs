using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// One plan on the licence list, priced by the server. <see cref="Offer"/> is the plan as an offer,
/// whether it came from the licence window's own rungs or from the ladder.
/// </summary>
public sealed class LicenceRungViewModel
{
    public LicenceRungViewModel(OfferToShow offer, string? buyText = null) => (Offer, BuyText) = (offer, buyText ?? Strings.LicenceStoreDialog_Buy);

    public OfferToShow Offer { get; }

    /// <summary>What the row's button says: buy, or renew and upgrade for rungs in those roles.</summary>
    public string BuyText { get; }

    public string PriceText => Offer.PriceText;

    /// <summary>What the list shows for the row, beside its button.</summary>
    public override string ToString() => Offer.Headline.Length > 0 ? $"{Offer.Headline}  {PriceText}" : $"{Offer.VariantCode}  {PriceText}";
}

/// <summary>
/// The licence list: the licence on file as the server's licence window tells it, and the plans
/// offered against it - the window's own rungs, or the ladder for the place the list was opened
/// from when the window has none.
/// </summary>
public sealed class LicenceStoreViewModel
{
    private readonly OfferClient _client;

    public LicenceStoreViewModel(HttpClient http) => _client = new OfferClient(http);

    /// <summary>The licence on file; null until read, or when the server did not answer.</summary>
    public LicenceWindow? Window { get; private set; }

    /// <summary>The plans, in the order the server gave them.</summary>
    public IReadOnlyList<LicenceRungViewModel> Rungs { get; private set; } = [];

    /// <summary>Nothing to offer: every arm disabled, or the server did not answer.</summary>
    public bool IsUnavailable => Rungs.Count == 0;

    /// <summary>Takes a licence window already read elsewhere; nothing is fetched.</summary>
    public void Seed(LicenceWindow window)
    {
        Window = window;
        Rungs = window.Rungs.Select(ToRow).ToList();
    }

    /// <summary>Reads the licence window for this computer, then the ladder when the window brings no rungs.</summary>
    public async Task LoadAsync(string surface)
    {
        Window = await _client.LicenceWindowAsync(MachineIdentity.StableComputerId);
        if (Window is { Rungs.Count: > 0 } window)
        {
            Seed(window);
            return;
        }

        Rungs = (await _client.LadderAsync(surface)).Select(offer => new LicenceRungViewModel(offer)).ToList();
    }

    /// <summary>
    /// Opens the plan's checkout page in the web browser. A ladder offer without one gets it as
    /// <see cref="OfferClient"/> has it: reported shown, then clicked, whose answer carries the link.
    /// </summary>
    public async Task BuyAsync(LicenceRungViewModel row, string surface)
    {
        var link = row.Offer.CheckoutUrl;
        if (link is null && await _client.ShownAsync(row.Offer.VariantId, MachineIdentity.StableComputerId, BuildInfo.ShortVersion, surface: surface) is { } impression)
            link = await _client.EventAsync(impression, "click");
        AppLog.Info(LogArea.Licence, $"plan chosen from {surface}: {row.Offer.VariantCode} at {row.PriceText}, checkout {link ?? "none"}");
        MemberPricesViewModel.Open(link);
    }

    // A rung is the same plan as an offer: its link to pay is the offer's checkout page.
    private static LicenceRungViewModel ToRow(LicenceRung rung) => new(new OfferToShow
    {
        OfferCode = rung.OfferCode,
        VariantId = rung.VariantId,
        VariantCode = rung.VariantCode,
        DisplayPrice = rung.DisplayPrice,
        Currency = rung.Currency,
        Term = rung.Term,
        Headline = rung.Headline ?? "",
        Detail = rung.Detail,
        CheckoutUrl = rung.Url,
        ListPrice = rung.ListPrice,
    }, rung.IsRenew ? Strings.LicenceStoreDialog_Renew : rung.IsUpgrade ? Strings.LicenceStoreDialog_Upgrade : null);
}
