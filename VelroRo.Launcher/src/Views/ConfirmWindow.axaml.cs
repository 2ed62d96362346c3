/*
 * Shows a title and a message; whichever handler runs closes the window with true or false, which
 * becomes the result a ShowDialog caller awaits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelroRo.Launcher.Views;

/// <summary>
/// OK/Cancel dialog that reports the choice via Window.Close(true|false).
/// </summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
        : this("Confirm", string.Empty)
    {
    }

    public ConfirmWindow(string title, string message)
    {
        // Must come first, since MessageText is only set once the XAML is loaded.
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
    }

    private void OnYes(object? sender, RoutedEventArgs e) => Close(true);

    private void OnNo(object? sender, RoutedEventArgs e) => Close(false);
}
