using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelroRo.Launcher.ViewModels;

namespace VelroRo.Launcher.Views;

/// <summary>
/// The main screen. Owns the dialogs the view model asks for, and the command palette's keys.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tunnelling, so the palette's keys arrive before the focused text box takes them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainWindowViewModel vm)
        {
            vm.Confirm = (title, message) => new ConfirmWindow(title, message).ShowDialog<bool>(this);
            vm.ShowSettings = settings => new SettingsWindow { DataContext = settings }.ShowDialog<bool>(this);
        }
    }

    /// <summary>Ctrl+K opens the palette; while it is open Up and Down move, Enter runs and Escape closes.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var palette = vm.Palette;
        if (e.Key == Key.K && e.KeyModifiers == KeyModifiers.Control)
        {
            palette.Open();
            PaletteQuery.Focus();
        }
        else if (!palette.IsOpen)
        {
            return;
        }
        else if (e.Key == Key.Escape)
        {
            palette.Close();
        }
        else if (e.Key is Key.Up or Key.Down)
        {
            palette.MoveSelection(e.Key == Key.Up ? -1 : 1);
        }
        else if (e.Key == Key.Enter)
        {
            palette.RunSelected();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }
}
