/*
 * Settings dialog whose markup is loaded on construction and whose handlers close it with a true
 * or false result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VelroRo.Launcher.ViewModels;

namespace VelroRo.Launcher.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow() { AvaloniaXamlLoader.Load(this); }

    /// <summary>
    /// The value passed to Close becomes the result of a ShowDialog call awaiting this window.
    /// </summary>
    private void OnSave(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
