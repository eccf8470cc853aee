using System.Windows.Controls;

namespace BellaLor.App.Views;

/// <summary>
/// What the user was told, and when.
/// </summary>
public partial class HistoryView : UserControl
{
    /// <summary>
    /// The view has no behaviour of its own; the XAML holds only an empty Grid.
    /// </summary>
    public HistoryView() => InitializeComponent();
}
