using Microsoft.Win32;
using System.Security;

namespace BellaLor.Core;

/// <summary>The purchase and contact deep links an installer or a redeemed code brought in. Only an http or
/// https URL is accepted, and the links apply only while the mark they were saved under is this PC's mark.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PartnerLinks
{
    private const string KeyPath = @"SOFTWARE\SolleTro\BellaLorNet\Policy";
    private const string MarkValue = "partner_links_mark";
    private const string PurchaseValue = "partner_purchase_link";
    private const string ContactValue = "partner_contact_link";

    /// <summary>The mark the links were asked under; the machine's current mark must be this same one,
    /// ignoring case. Nothing marked: no links apply.</summary>
    public string? Mark { get; private init; }
    private string? Purchase { get; init; }
    private string? Contact { get; init; }

    /// <summary>The purchase link this PC may use, or null.</summary>
    public string? PurchaseLink => Applies ? Purchase : null;
    /// <summary>The contact or support link this PC may use, or null.</summary>
    public string? ContactLink => Applies ? Contact : null;

    /// <summary>The links, nothing granted.</summary>
    public PartnerLinks() { }

    private bool Applies
    {
        get
        {
            var mark = Mark;
            // An empty saved mark or an unmarked PC means no links; the match ignores case, e.g.
            // "ABC" matches "abc".
            return mark is { Length: > 0 }
                && MachineIdentity.Mark is { } current
                && string.Equals(mark, current, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The links this PC may use right now; replaced whenever links are saved.</summary>
    public static PartnerLinks Current { get; private set; } = Load();

    /// <summary>The saved links; a missing key or HKCU denied gives none, never a crash.</summary>
    public static PartnerLinks Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key is null)
                return new();
            return new()
            {
                Mark = Text(key.GetValue(MarkValue)),
                Purchase = WebLink(Text(key.GetValue(PurchaseValue))),
                Contact = WebLink(Text(key.GetValue(ContactValue))),
            };
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Records the links an installer or a redeemed code asked for, under the mark it asked with:
    /// a link that is not an http(s) URL is dropped, and the mark is cleared when no link is well-formed.
    /// Takes effect immediately for this PC.</summary>
    public static void Save(string? purchaseLink, string? contactLink, string? askedWithMark)
    {
        var mark = askedWithMark?.Trim() is { Length: > 0 } m ? m : null;
        // Links are only accepted together with a mark, since without one Applies could never be
        // true.
        var purchase = mark is null ? null : WebLink(purchaseLink);
        var contact = mark is null ? null : WebLink(contactLink);
        if (purchase is null && contact is null)
            mark = null;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (key is not null)
            {
                // A null value deletes the registry value, so an old link cannot outlive a save
                // that dropped it.
                Write(key, MarkValue, mark);
                Write(key, PurchaseValue, purchase);
                Write(key, ContactValue, contact);
            }
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException)
        {
        }

        // Current is updated even if the registry write failed, so this session still sees the
        // saved links.
        Current = new()
        {
            Mark = mark,
            Purchase = purchase,
            Contact = contact,
        };
    }

    private static void Write(RegistryKey key, string name, string? value)
    {
        if (value is null)
            key.DeleteValue(name, throwOnMissingValue: false);
        else
            key.SetValue(name, value, RegistryValueKind.String);
    }

    private static string? Text(object? value) =>
        value is string text && text.Trim().Length > 0 ? text.Trim() : null;

    internal static string? WebLink(string? value)
    {
        var text = value?.Trim();
        return text is { Length: > 0 }
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.ToString()
                : null;
    }
}
