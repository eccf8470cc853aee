using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using BellaLor.App.ViewModels;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.Views;

/// <summary>
/// "Send us a message": category, collected details (shown to the user,
/// itemised), optional email and attached files.
/// </summary>
public partial class ContactDialog : Window
{
    private readonly SupportViewModel _support;
    private readonly IReadOnlyList<BundleItemViewModel> _bundle;
    private readonly PickedFilesViewModel _picked = new();
    private readonly TrackedRequest? _open;

    /// <summary>Set when the user chose to add to the conversation below
    /// rather than → start a new one — the caller sends on that request.</summary>
    public TrackedRequest? ContinueWith { get; private set; }

    /// <summary>
    /// Opens on whatever conversation the view model reports as open; null leaves the conversation
    /// card hidden.
    /// </summary>
    public ContactDialog(SupportViewModel support) : this(support, support.OpenConversation) { }

    public ContactDialog(SupportViewModel support, TrackedRequest? open)
    {
        InitializeComponent();
        _open = open;
        // Runs before _support is set, so ShowOpenConversation must not touch it.
        if (open is not null) ShowOpenConversation(open);
        _support = support;
        _bundle = support.CollectBundle();
        BundleList.ItemsSource = _bundle;

        // One list, many files: shared with IdentityWindow's.
        PickedList.DataContext = _picked;
        AttachProblemText.DataContext = _picked;
        AttachButton.DataContext = _picked;
        PreviewKeyDown += OnPreviewKeyDown;

        // With no saved account the box starts empty, and an empty or blank email is later sent as
        // null.
        EmailBox.Text = AccountStore.Load()?.Email ?? "";

        // Partners come with a product + template that say what happened: the
        // window opens empty for them, not pre-filled with generic English.
        if (AppPolicy.Current.SupportIsPartners)
            SubjectBox.Tag = BodyBox.Tag = "";

        Loaded += (_, _) => SubjectBox.Focus();
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // A screenshot on the clipboard, then Ctrl+V.
        if (e.Key != System.Windows.Input.Key.V || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            return;

        // Only a handled paste swallows the key, so Ctrl+V with text on the clipboard still
        // reaches the focused text box.
        if (_picked.TryPasteFromClipboard())
            e.Handled = true;
    }

    /// <summary>Said at the top when this window sends us a reply.</summary>
    private void ShowOpenConversation(TrackedRequest open)
    {
        var subject = open.Subject.Length > 0 ? open.Subject : Strings.Support_NoSubject;
        var question = Strings.ContactDialog_OpenConversationQuestion;
        // Without the placeholder the subject is appended after a space; with it, the subject is
        // spliced in bold where it stands. The 3 below is the length of "{0}".
        var placeholder = question.IndexOf("{0}", StringComparison.Ordinal);

        OpenConversationQuestion.Inlines.Clear();
        if (placeholder < 0)
        {
            OpenConversationQuestion.Inlines.Add(new Run(question + " "));
            OpenConversationQuestion.Inlines.Add(new Bold(new Run(subject)));
        }
        else
        {
            OpenConversationQuestion.Inlines.Add(new Run(question[..placeholder]));
            OpenConversationQuestion.Inlines.Add(new Bold(new Run(subject)));
            OpenConversationQuestion.Inlines.Add(new Run(question[(placeholder + 3)..]));
        }

        // "Answered" only means they wrote in after your last message. A
        // conversation with nothing from you yet is "Waiting" — never "Open".
        OpenConversationDetail.Text = open.State != SupportState.AwaitingThem
            ? Strings.ContactDialog_OpenConversationWaiting
            : string.Format(Strings.ContactDialog_OpenConversationAnswered, open.UpdatedUtc.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture));

        OpenConversationCard.Visibility = Visibility.Visible;
        // Shrinks the message box from its 160 so the extra card keeps the window's height close
        // to what it was.
        BodyBox.Height = 92;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        ContinueWith = _open;
        // The caller must read ContinueWith, not DialogResult, to tell continuing apart from
        // cancelling.
        DialogResult = false; // a distinct disposition, told by ContinueWith.
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = PickedFilesViewModel.DialogFilter,
            Title = Strings.Attach_Button,
        };

        if (dialog.ShowDialog(this) == true)
            _picked.Add(dialog.FileNames);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var body = BodyBox.Text.Trim();
        if (body.Length == 0) { Problem(Strings.ContactDialog_TellUsWhatHappened); BodyBox.Focus(); return; }

        SendButton.IsEnabled = false;
        SendButton.Content = Strings.Common_Sending;
        ProblemText.Visibility = Visibility.Collapsed;

        // Follows the ComboBox item order in the XAML; any other index, including -1, falls back
        // to Problem.
        var category = CategoryBox.SelectedIndex switch
        {
            1 => SupportCategory.Sales,
            2 => SupportCategory.Question,
            3 => SupportCategory.PrivacyRequest,
            _ => SupportCategory.Problem,
        };
        var subject = SubjectBox.Text.Trim();

        // Read them now, while the dialog is still up to show why they refused.
        var uploads = await _picked.ToUploadsAsync(default);
        // A null result means the files were refused and the reason is already shown, so the
        // button is restored and nothing is sent.
        if (uploads is null) { SendButton.IsEnabled = true; SendButton.Content = Strings.Common_Send; return; }

        var problem = await _support.SendAsync(
            category,
            subject: subject.Length > 0 ? subject : FirstLine(body),
            body,
            email: EmailBox.Text.Trim() is { Length: > 0 } em ? em : null,
            bundle: _bundle,
            uploads: uploads);

        // Setting DialogResult closes the window, so the success path never restores the button.
        if (problem is null) { DialogResult = true; return; } // sent — thread is watching

        Problem(problem);
        SendButton.IsEnabled = true;
        SendButton.Content = Strings.Common_Send;
    }

    private void Problem(string message)
    {
        ProblemText.Text = message;
        ProblemText.Visibility = Visibility.Visible;
    }

    private static string FirstLine(string body)
    {
        // Splitting on '\n' and trimming also drops a trailing '\r'. A 100-character line becomes
        // 77 characters plus "…", 78 in all.
        var line = body.Split('\n')[0].Trim();
        return line.Length > 80 ? line[..77] + "…" : line;
    }
}
