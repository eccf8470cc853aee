using System.Windows;
using System.Windows.Documents;

namespace BellaLor.App.Views;

/// <summary>
/// A themed stand-in for <see cref="MessageBox"/>.
///
/// An optional check box takes a second choice on the same prompt, and the button
/// texts can be set for a question that is not "OK / Cancel".
/// </summary>
public partial class ConfirmDialog : Window
{
    private ConfirmDialog() => InitializeComponent();

    /// <summary>Whether the optional part was ticked when it closed - always false when there was none.</summary>
    public bool OptionChecked { get; private set; }

    public static bool Ask(Window? owner, string title, string headline, string detail,
        string? confirmText = null, string? cancelText = null)
        => AskWithOption(owner, title, headline, detail, null, confirmText, cancelText).Confirmed;

    /// <summary>
    /// A notice with a single button and nothing to decide.
    ///
    /// Cancel is taken off rather than shown pointing at nothing: a window that can
    /// only ever do one thing is not asking a question.
    /// </summary>
    public static void Tell(Window? owner, string title, string headline, string detail, string? closeText = null, bool technicalDetail = false)
    {
        // A null close text falls back to the shared OK string.
        closeText ??= Strings.Common_Ok;

        // An empty cancel text rather than null, so the button never shows the default Cancel
        // before it is hidden below.
        var dialog = Build(owner, title, headline, detail, null, closeText, cancelText: "", true);
        if (technicalDetail)
        {
            // Technical text such as paths or error codes is forced left-to-right, so it reads in
            // order under a right-to-left language.
            dialog.DetailText.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            // The headline is rebuilt as a run because a run can carry its own flow direction,
            // which plain text set on the block cannot.
            dialog.HeadlineText.Text = "";
            dialog.HeadlineText.Inlines.Add(new Run(headline) { FlowDirection = System.Windows.FlowDirection.LeftToRight });
        }
        dialog.CancelButton.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
    }

    /// <summary>
    /// The same prompt with one check box under the detail, for a second job that
    /// is optional rather than automatic.
    /// </summary>
    /// <param name="cancelText">
    /// What Cancel is called. Null keeps the usual text.
    /// </param>
    public static (bool Confirmed, bool OptionChecked) AskWithOption(Window? owner, string title,
        string headline, string detail, string? optionText,
        string? confirmText = null, string? cancelText = null, bool optionCheckedByDefault = true)
    {
        var dialog = Build(owner, title, headline, detail, optionText, confirmText, cancelText, optionCheckedByDefault);
        // The option is read after ShowDialog returns; it stays false unless Confirm was pressed,
        // whatever the box showed.
        return (dialog.ShowDialog() == true, dialog.OptionChecked);
    }

    private static ConfirmDialog Build(Window? owner, string title, string headline, string detail,
        string? optionText, string? confirmText, string? cancelText, bool optionCheckedByDefault)
    {
        var dialog = new ConfirmDialog();

        dialog.TitleBar.Title = title;
        dialog.HeadlineText.Text = headline;

        if (confirmText is not null) dialog.ConfirmButton.Content = confirmText;
        if (cancelText is not null) dialog.CancelButton.Content = cancelText;

        // Whitespace-only detail collapses the block, so no empty gap is left under the headline.
        if (string.IsNullOrWhiteSpace(detail)) dialog.DetailText.Visibility = Visibility.Collapsed;
        else dialog.DetailText.Text = detail;

        // Without option text the box stays collapsed and the default tick is ignored.
        if (!string.IsNullOrWhiteSpace(optionText))
        {
            dialog.OptionCheck.Content = optionText;
            dialog.OptionCheck.IsChecked = optionCheckedByDefault;
            dialog.OptionCheck.Visibility = Visibility.Visible;
        }

        // With no owner given, the main window is used so the dialog still centres on the app;
        // with no application, it has no owner.
        dialog.Owner = owner ?? Application.Current?.MainWindow;
        return dialog;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate box counts as unticked.
        OptionChecked = OptionCheck.IsChecked.GetValueOrDefault();
        // Setting DialogResult closes the modal dialog; no explicit Close is needed.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
