using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Projektanker.Icons.Avalonia;
using VelroRo.AutoUpdate;
using VelroRo.AutoUpdate.Avalonia;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Services;
using VelroRo.Launcher.ViewModels;
using VelroRo.Launcher.Views;
using VelroRo.UiAutomation;

namespace VelroRo.Launcher;

public class App : Application
{
    private LauncherHost? _host;
    private MainWindow? _window;
    private MainWindowViewModel? _viewModel;
    private TrayIcon? _tray;
    private bool _exiting;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // The settings file decides which skin opens, so it is read before the window exists.
        var paths = Core.LauncherPaths.FromEnvironment();
        // The log is set up before the host, so the install engine it creates writes to it.
        AppLog.Initialize(new SettingsStore(paths).Load(), paths);
        _host = new LauncherHost(paths);
        // Runs before ApplyTheme so a reset theme opens as System. It also comes after
        // AppLog.Initialize because it logs.
        MigrateTheme();
        ApplyTheme(_host.Settings.Theme);
    }

    /// <summary>Applies the given theme at run time.</summary>
    public static void ApplyTheme(string? theme) => ThemeModes.Apply(theme);

    /// <summary>A theme saved before theme version 2 is reset to the system default.</summary>
    private void MigrateTheme()
    {
        var settings = _host!.Settings;
        if (settings.ThemeVersion >= 2)
        {
            return;
        }

        var hadTheme = settings.Theme is not null;
        if (hadTheme)
        {
            AppLog.For("app").Information("Theme {Theme} saved by the two-state toggle reset to System", settings.Theme);
        }

        settings.Theme = null;
        settings.ThemeVersion = 2;
        if (hadTheme)
        {
            _host.SaveSettings(settings);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            AppLog.For("app").Error(e.Exception, "Unhandled exception");
            e.Handled = true;
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _host is not null)
        {
            var host = _host;
            var headless = desktop.Args?.Contains("--headless", StringComparer.OrdinalIgnoreCase) == true;
            StartUpdater(desktop, host);
            RegisterWithWindows(host, headless);
            _viewModel = new MainWindowViewModel(host);
            _viewModel.ExitRequested = () => Exit(desktop);
            _window = new MainWindow { DataContext = _viewModel };
            _window.Closing += OnMainWindowClosing;
            // Closing the main window no longer ends the process, so every way out, the updater's
            // too, must call Shutdown itself, through Exit.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!headless)
            {
                _tray = CreateTrayIcon(desktop);
            }

            var automation = StartAutomation(desktop, _viewModel);

            // Post queues each forwarded request onto the UI thread, since handling it touches the
            // window and view model.
            Program.Instance?.Listen(request =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = HandleRequestAsync(request)));
            desktop.Exit += (_, _) =>
            {
                automation?.Dispose();
                _tray?.Dispose();
                _viewModel.Shutdown();
                host.Dispose();
                AppLog.Shutdown();
            };

            // A deep link (`velroro://install/…`) wins over the tray setting. `--minimized` keeps the
            // window out of the taskbar; the tray icon is the way back in.
            var request = Program.StartupRequest;
            // Only a minimised start, with the tray option on and a tray icon possible, stays
            // hidden; otherwise the window shows. The lifetime shows its MainWindow itself after
            // this method, so a hidden start leaves it unset.
            if (request.Minimized && host.Settings.RunInTray && _tray is not null)
            {
                AppLog.For("app").Information("Started minimised to the tray");
            }
            else
            {
                desktop.MainWindow = _window;
                _window.Show();
            }

            // Runs even when hidden, so a minimised deep link naming an app still brings the
            // window up in HandleRequestAsync.
            _ = HandleRequestAsync(request);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Applies a deep-link request (`velroro://…`, forwarded by a second instance) — or the
    /// launch arguments of the first one — to the open window.</summary>
    private async Task HandleRequestAsync(Core.LauncherRequest request)
    {
        if (_viewModel is null || _window is null)
        {
            return;
        }

        // A minimised request with no app keeps the window where it is; naming an app always
        // brings it forward.
        if (!request.Minimized || request.App is not null)
        {
            ShowWindow();
        }

        await _viewModel.HandleRequestAsync(request);
    }

    /// <summary>Brings the launcher window back — from the taskbar, the tray icon, or a second instance.</summary>
    public void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }

        _window.Show();
        // Show alone leaves a minimised window minimised, so its state is restored before
        // activating.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    /// <summary>With "run in tray" on, the X hides the window instead of closing the launcher; the tray
    /// menu's Exit (<see cref="Exit"/>) is the way out.</summary>
    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Without the tray option or a working tray icon, X must end the launcher explicitly,
        // because shutdown mode is explicit. Once _exiting is set, windows closing during shutdown
        // are let through, not hidden.
        if (_exiting || _host is null || !_host.Settings.RunInTray || _tray is null)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d && !_exiting)
            {
                Exit(d);
            }

            return;
        }

        e.Cancel = true;
        _window?.Hide();
        AppLog.For("app").Debug("Window hidden to the tray");
    }

    /// <summary>The one real exit: shuts the application down.</summary>
    private void Exit(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (_exiting)
        {
            return;
        }

        // Set before Shutdown so the Closing handler, which fires during shutdown, neither cancels
        // the close nor calls Exit again.
        _exiting = true;
        desktop.Shutdown();
    }

    /// <summary>The taskbar-notification-area icon: open the window, check for updates, exit.
    /// Null on a platform that cannot create one — the launcher then quits with its window.</summary>
    private TrayIcon? CreateTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var menu = new NativeMenu();
            var openItem = new NativeMenuItem("Open VelroRo Launcher");
            openItem.Click += (_, _) => ShowWindow();
            var updateItem = new NativeMenuItem("Check for updates");
            updateItem.Click += (_, _) => _viewModel?.ReloadAsync(true);
            var exitItem = new NativeMenuItem("Exit");
            exitItem.Click += (_, _) => Exit(desktop);
            menu.Items.Add(openItem);
            menu.Items.Add(updateItem);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(exitItem);

            var tray = new TrayIcon
            {
                Icon = new WindowIcon(new Bitmap(AssetLoader.Open(new Uri("avares://TorvoVia/Assets/icon.png")))),
                ToolTipText = AppInfo.DisplayName,
                Menu = menu,
                IsVisible = true,
            };
            tray.Clicked += (_, _) => ShowWindow();

            // What the task is doing rides in the tooltip, so the icon is still readable as a
            // progress indicator when the window is away.
            if (_viewModel is not null)
            {
                // Replaces any earlier handler; one tray icon receives the progress text.
                _viewModel.TrayTextChanged = text => tray.ToolTipText = text;
            }

            return tray;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            AppLog.For("app").Warning(ex, "Tray icon not available");
            return null;
        }
    }

    /// <summary>
    /// The first instance registers the `velroro://` URL scheme for its own location and toggles the
    /// Run key to match "Start with Windows". Skipped in a sandbox and in headless mode, so test runs
    /// never touch the real account. Failures are logged, not fatal: the launcher works without either.
    /// </summary>
    private static void RegisterWithWindows(LauncherHost host, bool headless)
    {
        if (host.Paths.Sandboxed || headless || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var exe = InstallEngine.LauncherExecutable;
            // Writes only when the current registration or Run entry differs, so an unchanged
            // start does not rewrite the account.
            if (!WindowsIntegration.IsProtocolRegisteredTo(exe))
            {
                WindowsIntegration.RegisterProtocol(exe);
                AppLog.For("app").Information("Registered velroro:// for {Exe}", exe);
            }

            if (host.Settings.StartWithWindows != WindowsIntegration.IsStartWithWindows())
            {
                WindowsIntegration.SetStartWithWindows(host.Settings.StartWithWindows, exe);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            AppLog.For("app").Warning(ex, "Could not register with Windows");
        }
    }

    /// <summary>
    /// The automation channel: switches the page, selects an application by name, selects a group.
    /// Off unless the environment enables it; a null return means it is off.
    /// </summary>
    private static UiAutomationServer? StartAutomation(
        IClassicDesktopStyleApplicationLifetime desktop, MainWindowViewModel viewModel)
    {
        var server = UiAutomationServer.StartIfEnabled(desktop, AppInfo.Name, AppInfo.Version,
            message => AppLog.For("automation").Information("{Message}", message));
        if (server is null)
        {
            return null;
        }

        server.Actions["page"] = (_, arg) =>
        {
            // Any argument other than "logs", compared case-insensitively, turns the logs page
            // off.
            viewModel.ShowLogs = string.Equals(arg, "logs", StringComparison.OrdinalIgnoreCase);
            return new { catalogue = viewModel.ShowCatalogue, logs = viewModel.ShowLogs };
        };
        server.Actions["select"] = (_, arg) =>
        {
            // Case-insensitive. If names repeat, the first match wins, and an unknown name throws.
            var item = viewModel.AllApps.FirstOrDefault(e =>
                           string.Equals(e.Name, arg, StringComparison.OrdinalIgnoreCase))
                       ?? throw new KeyNotFoundException($"No application named '{arg}'");
            viewModel.RevealAndSelect(item);
            return new { selected = item.Name };
        };
        server.Actions["group"] = (_, arg) =>
        {
            var group = viewModel.Groups.FirstOrDefault(g => string.Equals(g.Key, arg, StringComparison.OrdinalIgnoreCase))
                        ?? throw new KeyNotFoundException($"No group '{arg}'");
            viewModel.SelectedGroup = group;
            return new { group = group.Key };
        };
        return server;
    }

    /// <summary>
    /// Self-update from the store's channel manifest. The channel is the saved setting, and a changed
    /// channel is saved back. Off when the store is a local folder.
    /// </summary>
    private void StartUpdater(IClassicDesktopStyleApplicationLifetime desktop, LauncherHost host)
    {
        if (host.Store.IsLocalFolder)
        {
            AppLog.For("update").Debug("Local store folder; self-update is off");
            return;
        }

        var storeUrl = host.Store.StoreUrl;
        // The manifest path is {storeUrl}/dl/TorvoVia/<channel in lower case>/latest.json.
        var options = new UpdateOptions(AppInfo.Name,
            new ManifestSource(ch => new Uri($"{storeUrl}/dl/{AppInfo.Name}/{ch.ToString().ToLowerInvariant()}/latest.json")))
        {
            // A missing or unparseable saved channel becomes null, leaving the choice to the
            // updater.
            Channel = Enum.TryParse<UpdateChannel>(host.Settings.UpdateChannel, out var saved) ? saved : null,
            PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaVw0x70kbzbszy7cMnQqvmo6+nc6\r\nVoK4bqo/fxo/R3HHFd6MJ9m/B5OpX8I9UIa1lwQ54GQKClBcQrGYs7ouLA==\r\n-----END PUBLIC KEY-----",
            ChannelChanged = ch =>
            {
                host.Settings.UpdateChannel = ch.ToString();
                host.SaveSettings(host.Settings);
            },
            // Through Exit, so the Closing handler lets the window go instead of hiding it.
            ExitApplication = () => Exit(desktop),
            Log = message => AppLog.For("update").Information("{Message}", message),
        };
        Updater.Start(options);
    }
}
