using System.Diagnostics;
using BellaLor.Core;

namespace BellaLor.App;

/// <summary>
/// The one way every other part of the program asks for a partner's own pages, so a door that is the
/// partner's never opens a sponsored one.
/// </summary>
public static class PartnerDoors
{
    /// <summary>
    /// Opens the partner's purchase page instead of the sponsor's licence window, when the page that
    /// would have done so is the partner's.
    /// </summary>
    public static bool OpenPurchaseInstead(string surface)
    {
        // A null link means no partner page applies, so the caller goes on with its own window.
        string? link = PartnerLinks.Current.PurchaseLink;
        if (link is null)
        {
            return false;
        }

        // The surface argument is only logged, to show which screen asked.
        AppLog.Info(LogArea.General, $"licence window from {surface}: opening the partner's purchase page instead");
        Open(link);
        return true;
    }

    /// <summary>
    /// Opens the partner's support page instead of the form, when the support page that would have
    /// sent the form is the partner's.
    /// </summary>
    public static bool OpenContactInstead()
    {
        string? link = PartnerLinks.Current.ContactLink;
        if (link is null)
        {
            return false;
        }

        // Returns true even if the browser fails to open, since Open logs and swallows that
        // failure.
        AppLog.Info(LogArea.Support, "Contact us: opening the partner's support page instead of the form");
        Open(link);
        return true;
    }

    /// <summary>Whether pressing Contact us should send someone to somewhere else altogether.</summary>
    public static bool ContactIsThePartners => PartnerLinks.Current.ContactLink is not null;

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute is needed so the URL opens in the default browser; the returned
            // process is not kept.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn(LogArea.General, $"could not open the browser for the partner's page: {ex.Message}");
        }
    }
}
