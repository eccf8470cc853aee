using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BellaLor;
using BellaLor.Core;

namespace BellaLor.App.Views;

/// <summary>
/// The wall a free install meets when it asks for more than its ration allows. The items queued
/// behind the limit stay visible, and a licence is the way out. On a partner-channel install the
/// partner's own purchase door is opened instead.
/// The person closes it with Esc or "Close".
/// </summary>
public partial class AllowanceWall : Window
{
    /// <summary>
    /// The constructor is private, so the wall is only ever built and shown through Show.
    /// </summary>
    private AllowanceWall() { InitializeComponent(); }

    /// <summary>True when the person chose Sign in rather than leaving the wall up — the caller then opens the sign-in door.</summary>
    public bool WantsSignIn { get; private set; }

    /// <summary>
    /// Tells the person how many items are waiting and which limit has been reached.
    /// Returns true when the person asked to sign in.
    /// </summary>
    public static bool Show(Window? owner, FreeTierDecision decision,
        IReadOnlyList<Withhold> items, int totalPending, bool signedIn)
    {
        // Without an owner, CenterOwner in the XAML has nothing to centre on, so the main window
        // stands in.
        var window = new AllowanceWall { Owner = owner ?? Application.Current.MainWindow };

        // The headline is the tier that is holding the queue at this moment — a day and a month
        // are different limits, and the sentence has to say which one has been reached.
        window.HeadlineText.Text = decision.Verdict switch
        {
            FreeTierVerdict.MonthUsedUp => Strings.AllowanceWall_MonthUsedUp,
            FreeTierVerdict.NoneAllowed => Strings.AllowanceWall_NoneAllowed,
            _ => Strings.AllowanceWall_TodayUsedUp,
        };
        window.DetailText.Text = decision.Message;

        // A wall that allows nothing at all does not count to anything — the fraction would read 0 of 0.
        if (decision.Verdict == FreeTierVerdict.NoneAllowed)
            window.CountBlock.Visibility = Visibility.Collapsed;
        else if (decision.Verdict == FreeTierVerdict.MonthUsedUp)
        {
            window.CountText.Text = string.Format(Strings.AllowanceWall_Fraction, decision.UsedThisMonth, decision.PerMonth);
            window.CountCaption.Text = Strings.AllowanceWall_UsedThisMonth;
        }
        else
        {
            // Every verdict other than the two named ones, daily cap included, lands here and
            // shows the day's count.
            window.CountText.Text = string.Format(Strings.AllowanceWall_Fraction, decision.UsedToday, decision.PerDay);
            window.CountCaption.Text = Strings.AllowanceWall_UsedToday;
        }

        // Items are added directly rather than bound, so ItemsSource must stay unset on Withheld.
        foreach (var item in items) window.Withheld.Items.Add(item);

        // An empty list is not shown at all — an empty headed box is worse than none.
        var any = items.Count > 0;
        window.ListLabel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        window.ListScroller.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Only the overflow is counted; 1250 pending with 20 listed reads "1,230" more. When
        // nothing overflows, MoreText keeps its collapsed default.
        if (totalPending > items.Count)
        {
            window.MoreText.Text = string.Format(Strings.AllowanceWall_AndMoreWaiting,
                (totalPending - items.Count).ToString("N0"));
            window.MoreText.Visibility = Visibility.Visible;
        }

        window.FooterText.Text = signedIn ? Strings.AllowanceWall_LicenceRemovesTheLimit
            : Strings.AllowanceWall_LicenceRemovesTheLimitOrSignIn;
        // A person who is signed in already has an account — there is nothing to sign in to.
        window.SignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;

        // ShowDialog blocks until the wall closes. Esc, Close or the window frame leave
        // WantsSignIn false.
        window.ShowDialog();
        return window.WantsSignIn;
    }

    // The way out of the wall: a licence. On a partner-channel install the partner's purchase
    // door is opened instead of the licence store.
    private void Licences_Click(object sender, RoutedEventArgs e)
    {
        // When the partner door opens, the licence store is skipped. Either way the wall stays up
        // afterwards.
        if (PartnerDoors.OpenPurchaseInstead("allowance-wall")) return;
        new LicenceStoreDialog("allowance-wall") { Owner = this }.ShowDialog();
    }

    // Sign-in is not an upsell — it is the way into the account this software already has. It
    // closes the wall and hands the caller the answer; the caller decides what sign-in means here.
    private void SignIn_Click(object sender, RoutedEventArgs e) { WantsSignIn = true; Close(); }

    // Closing is always allowed — the limit is a wall, not a hostage.
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>One line the wall lists — an item the person has asked for that is now queued.</summary>
    public sealed record Withhold(string Name, string Detail, string Score, string ScoreCaption)
    {
        // Painted in the ordinary text colour unless the caller sets another one.
        public Brush ScoreBrush { get; init; } = ThemeManager.Brush("TextBrush");
    }
}
