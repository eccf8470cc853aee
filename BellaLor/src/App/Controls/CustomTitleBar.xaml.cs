using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BellaLor.App.Controls;

/// <summary>
/// The title bar of a window drawn without the system's: shows the title, drags the window and
/// closes it.
/// </summary>
public partial class CustomTitleBar : UserControl
{
    public CustomTitleBar() => InitializeComponent();

    /// <summary>The text shown in the bar.</summary>
    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, which this event guarantees.
        Window.GetWindow(this)?.DragMove();
    }

    // Goes through the window's own Close, so its Closing handlers (the tray's, a dialog's) still run.
    private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
