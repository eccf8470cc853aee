using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.Views;

/// <summary>
/// Where a code is turned into a licence on this PC.
///
/// The account comes BEFORE the seat is taken, never after: a code is only
/// redeemed once someone is signed in to keep it. When the seat is held
/// elsewhere, signing in with the purchase's account may move it here
/// (see CodeDialog.ShowTakenAsync).
///
/// "Held here already" is a third answer besides taken and free: a code that
/// reaches this PC a second time is recognised as its own and is not redeemed
/// again.
/// </summary>
public partial class CodeDialog : Window
{
    /// <summary>
    /// One client for every dialog opened, so each activation reuses it rather than opening new
    /// connections.
    /// </summary>
    private static readonly HttpClient Http = new();

    public CodeDialog()
    {
        InitializeComponent();
        // Focus is given once the window is loaded; the text box cannot take it before then.
        Loaded += (_, _) => CodeBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        // Only surrounding spaces are trimmed, so a code of blanks alone counts as empty and
        // nothing is sent.
        if (code.Length == 0) { Show(Strings.CodeDialog_EnterYourCode); return; }

        // The whole window is disabled while the checks run, so a second click cannot start a
        // second redeem; the finally block turns it back on on every path, including a return or a
        // throw.
        IsEnabled = false;
        Show(Strings.CodeDialog_Checking, error: false);
        try
        {
            var (computerId, _) = MachineIdentity.GetOrCreate();
            var client = new AccountApiClient(Http);

            AppLog.Info(LogArea.Code, $"redeeming {AppLog.Masked(code)}");

            // Looked at first, for every code and not only a taken one. The claim
            // itself still happens further down - only once a licence exists to
            // put it into.
            var found = await client.InspectAsync(code, computerId, AccountStore.LoadEntitlement()?.Token);
            /* Null means the code could not be looked at (offline, for one).
               Redeeming anyway is the right call: the server's answer to the
               redeem then decides. */
            if (found is null)
                AppLog.Info(LogArea.Code, "could not check the code before redeeming it; trying anyway");
            else
            {
                AppLog.Info(LogArea.Code,
                    $"the code is {found.State}" +
                    (found.ProductCode is { Length: > 0 } ? $", product {found.ProductCode}" : "") +
                    (found.Problem is { Length: > 0 } ? $" - {found.Problem}" : ""));
                if (found.State == "redeemed") AppLog.Info(LogArea.Code, found.DescribeHolder());
            }

            // Only a taken code goes through the sign-in detour; a null inspection skips it and
            // goes straight on to the redeem.
            if (found is { IsTaken: true })
            {
                // The answer replaces the first inspection, so the checks that follow look at the
                // state after any sign-in, not before it.
                found = await ShowTakenAsync(found, code, computerId, client);
                if (found is null)
                {
                    AppLog.Info(LogArea.Code, $"{AppLog.Masked(code)} was not redeemed: the check above stopped it");
                    return;
                }
            }

            // Only a code that is ready to be claimed goes on to be redeemed.
            if (found is not null && !ReadyToClaim(found)) { AppLog.Info(LogArea.Code, $"{AppLog.Masked(code)} was not redeemed: the check above stopped it"); return; }

            // Read again rather than reused from the inspection above, because ReadyToClaim or
            // ShowTakenAsync may have just signed someone in.
            var sessionToken = AccountStore.LoadEntitlement()?.Token;
            var (error, mime) = await client.RedeemAsync(code, computerId, null, sessionToken);

            // A refused redeem leaves the dialog open with the server's message, so the code can
            // be corrected and tried again.
            if (error != null)
            {
                AppLog.Warn(LogArea.Code, $"{AppLog.Masked(code)} was refused: {error}");
                Show(error);
                return;
            }
            AppLog.Info(LogArea.Code, $"{AppLog.Masked(code)} activated this PC");
            // Applied before anything is told about the licence.
            var marked = await PartnerMark.ApplyAsync(mime, CancellationToken.None, "a code was redeemed");
            // Pending is only logged; the licence stays redeemed and the summary is still shown.
            if (marked == MarkOutcome.Pending)
                AppLog.Warn(LogArea.Code, "the partner's mark is pending: the elevated helper was not started for it");

            /* Read back for the log and the summary; null when it cannot be read yet. */
            var (machine, _) = await client.LicenceAsync(computerId, null);
            AppLog.Info(LogArea.Code, machine is null
                ? "the seat is claimed but the licence could not be read back yet"
                : $"this PC now holds licence {machine.LicenceId} ({machine.ProductCode}), " +
                  $"{(machine.ExpiresUtc is { } exp ? $"until {exp:yyyy-MM-dd}" : "no expiry")}, seat {machine.SeatsUsed} of {machine.Seats}");

            // The dialog is closed before the summary opens, and the summary takes this dialog's
            // owner, so it does not depend on a closed window.
            DialogResult = true;
            Close();

            var summary = new ActivatedDialog(machine) { Owner = Owner };
            summary.ShowDialog();
        }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Whether this PC may be given a plan by this code.
    ///
    /// A code already held here, a refused code and a fresh code with no seats left
    /// stop here; otherwise an account has to be signed in, and is asked for when
    /// there is none.
    /// </summary>
    private bool ReadyToClaim(CodeInspection found)
    {
        // This is checked before refusal and seat count, so a code this PC already holds never
        // shows as full or refused.
        if (found.IsHeldHere)
        {
            /* Nothing to decide on a PC it already belongs to: the dialog closes with
               a positive result instead of claiming the seat again. */
            Show(Strings.CodeDialog_AlreadyActivatedHere, error: false);
            // Setting DialogResult here ends the modal loop once Activate_Click returns; the false
            // return stops that caller from redeeming.
            DialogResult = true;
            Close();
            return false;
        }

        if (found.IsRefused) { Show(found.Problem); return false; }

        // A fresh code whose seats are all used cannot be claimed here.
        if (found.IsFresh && found.IsFull)
        {
            // One seat gets its own wording; more seats use the count, e.g. 3 gives the
            // several-PCs text formatted with 3.
            Show(found.Seats == 1 ? Strings.CodeDialog_FullOnePc : string.Format(Strings.CodeDialog_FullSeveralPcs, found.Seats));
            return false;
        }

        var entitlement = AccountStore.LoadEntitlement();
        if (!string.IsNullOrEmpty(entitlement?.Token)) return true;

        Show(Strings.CodeDialog_NeedsAnAccount, error: false);

        // The address the inspection suggests is passed in, so signing in starts with the
        // purchase's own account.
        var account = new ActivateDialog(found.SuggestedEmail) { Owner = this };
        if (account.ShowDialog() != true)
        {
            Show(Strings.CodeDialog_NotUsed, error: false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The seat is sold, but not to this PC. With someone already signed in, the
    /// seat belongs to a different account and that is what is shown. Not signed
    /// in at all, signing in with the purchase's own account may free the seat
    /// for this PC.
    /// </summary>
    /// <returns>
    /// The inspection, now current, once the seat has come free and redeeming
    /// can go ahead. Null when it has not.
    /// </returns>
    private async Task<CodeInspection?> ShowTakenAsync(CodeInspection found, string code, string computerId, AccountApiClient client)
    {
        // A seat held by this same account is not moved; the seat manager is offered instead.
        if (found.HeldByYou) { ShowHeldByYou(); return null; }

        // Signed in already: the seat is another account's.
        var entitlement = AccountStore.LoadEntitlement();
        if (!string.IsNullOrEmpty(entitlement?.Token))
        {
            var named = found.HeldBy;

            // Falls back to the unnamed wording when the server gave no holder.
            Show(!string.IsNullOrEmpty(named) ? string.Format(Strings.CodeDialog_TakenByNamedAccount, named) : Strings.CodeDialog_TakenByAnotherAccount);
            return null;
        }

        Show(Strings.CodeDialog_TakenSignInToMove, error: false);

        // No address is suggested here, since the seat belongs to someone else until the sign-in
        // shows otherwise.
        var account = new ActivateDialog(null) { Owner = this };
        if (account.ShowDialog() != true)
        {
            Show(Strings.CodeDialog_NotUsed, error: false);
            return null;
        }

        /* Looked at again under the account just signed in. */
        var recheck = await client.InspectAsync(code, computerId, AccountStore.LoadEntitlement()?.Token);
        // Offline after signing in stops the redeem, unlike the first inspection, which lets a
        // null result go on.
        if (recheck is null) { Show(Strings.Api_Offline); return null; }

        // Still taken under the new account goes round again; the next pass finds a token and ends
        // with the taken-by-another message or HeldByYou, so it recurses at most once more.
        if (recheck.IsTaken) return await ShowTakenAsync(recheck, code, computerId, client);

        return recheck;
    }

    /// <summary>
    /// The seat is already held by this account: says so and offers the seat manager.
    /// </summary>
    private void ShowHeldByYou()
    {
        Show(Strings.CodeDialog_TakenByYou, error: false);
        SeatsButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// True when the person chose to hand over to the seat manager instead.
    /// </summary>
    public bool WantsSeats { get; private set; }

    private void ManagePcs_Click(object sender, RoutedEventArgs e)
    {
        // Read by the caller after the dialog closes; with a false result, this tells handing over
        // to the seat manager apart from a plain cancel.
        WantsSeats = true;
        DialogResult = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Show(string message, bool error = true)
    {
        ErrorText.Text = message;
        // One text block carries both errors and progress; only its brush tells them apart.
        ErrorText.Foreground = ThemeManager.Brush(error ? "ErrorBrush" : "MutedTextBrush");
        ErrorText.Visibility = Visibility.Visible;
    }
}
