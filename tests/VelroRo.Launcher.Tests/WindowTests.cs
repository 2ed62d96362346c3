/*
 * Drives the window program's view models headlessly. BuildAvaloniaApp, named by the assembly
 * attribute, starts a bare Avalonia application. Each test opens a MainWindowViewModel over a
 * TestStore's LauncherHost and feeds it deep links, commands and stubbed Confirm, ShowSettings and
 * TrayTextChanged hooks. It then checks the cards, the saved settings and the install record, and
 * calls Shutdown on every view model it opened.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using VelroRo.Launcher.Core;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;
using VelroRo.Launcher.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(VelroRo.Launcher.Tests.WindowTests))]

namespace VelroRo.Launcher.Tests;

/// <summary>The window program's jobs, through its view models and LauncherHost as App joins them.</summary>
public class WindowTests
{
    /// <summary>
    /// A plain Application with headless drawing, so no real window is needed and the theme test
    /// can read RequestedThemeVariant.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>
    /// Waits for the first reload so AllApps is filled before it is inspected.
    /// </summary>
    private static async Task<MainWindowViewModel> OpenAsync(LauncherHost host)
    {
        var vm = new MainWindowViewModel(host);
        await vm.ReloadAsync();
        return vm;
    }

    /// <summary>
    /// Installs through the same deep-link path a forwarded link takes, then returns the card.
    /// </summary>
    private static async Task<AppItemViewModel> InstallHelloAsync(MainWindowViewModel vm)
    {
        await vm.HandleRequestAsync(LauncherRequest.Parse(["velroro://install/hello"]));
        return vm.AllApps.Single(a => a.Name == "hello");
    }

    [AvaloniaFact]
    public async Task Browse_lists_counts_filters_and_keeps_installed_apps_when_the_store_is_unreachable()
    {
        using var store = new TestStore();
        store.PublishHello();
        File.WriteAllText(Path.Combine(store.StoreDir, "me.json"), """{"kind":"user","name":"ana","authenticated":true}""");
        using LauncherHost host = store.Host();

        MainWindowViewModel vm = await OpenAsync(host);
        // The identity comes from me.json in the folder store and shows as name and kind; it may
        // arrive after the reload, hence the polling.
        await Wait.Until(() => vm.IdentityText == "ana (user)");
        // Five groups: the first counts both published apps, and two others hold one each.
        Assert.Equal([2, 0, 0, 1, 1], vm.Groups.Select(g => g.Count));
        vm.Search = "NOTES";
        Assert.Equal("notes", Assert.Single(vm.Visible).Name);
        vm.Shutdown();

        // A record whose install folder does not exist, plus a catalogue that cannot be read: the
        // card is kept from the record and marked MISSING.
        host.Installed.Upsert(new InstalledApp { Name = "hello", DisplayName = "Hello", Version = "1.0.0", InstallDir = "gone", Executable = "hello.exe" });
        File.Delete(Path.Combine(store.StoreDir, "apps.json"));
        MainWindowViewModel offline = await OpenAsync(host);

        Assert.True(offline.HasCatalogueError);
        AppItemViewModel kept = Assert.Single(offline.AllApps);
        Assert.Equal(("hello", "MISSING"), (kept.Name, kept.StatusChipText));
        offline.Shutdown();
    }

    [AvaloniaFact]
    public async Task A_deep_link_installs_launches_and_update_all_takes_a_newer_release_never_an_older()
    {
        using var store = new TestStore();
        StoreRelease v1 = store.PublishHello().Channels["stable"].Releases[0];
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        string? asked = null, tray = null;
        // Records the title of each question and always answers yes.
        vm.Confirm = (title, _) =>
        {
            asked = title;
            return Task.FromResult(true);
        };
        vm.TrayTextChanged = text => tray = text;

        await vm.HandleRequestAsync(LauncherRequest.Parse(["velroro://launch/nope"]));
        Assert.Equal("Unknown application", asked);
        AppItemViewModel hello = await InstallHelloAsync(vm);
        Assert.Same(hello, vm.SelectedApp);
        Assert.Equal(("1.0.0", "Launch"), (hello.InstalledVersion, hello.PrimaryActionText));
        hello.Launch();
        // The zipped script leaves hello.exe.ran beside itself when run; the launch is polled
        // because the process runs apart from the test.
        await Wait.Until(() => File.Exists(Path.Combine(hello.InstallDir, "hello.exe.ran")));
        // With no build published, the installed app still launches from its main button.
        store.Publish();
        await vm.ReloadAsync();
        Assert.Equal(("Launch", true), (hello.PrimaryActionText, hello.CanPrimary));

        StoreRelease v11 = TestStore.Release("1.1.0", store.Zip("hello-1.1.0.zip", "hello.exe"), 2);
        store.Publish(v1, v11);
        await vm.ReloadAsync();
        Assert.Equal(("UPDATE", "VelroRo Launcher · 1 update available"), (hello.StatusChipText, tray));
        await vm.UpdateAllCommand.ExecuteAsync(null);
        Assert.Equal("1.1.0", host.Installed.Find("hello")!.Version);

        // 0.9.0 is newest by date but lower than 1.1.0, so it is no update and Update all keeps
        // 1.1.0.
        store.Publish(v11, TestStore.Release("0.9.0", store.Zip("hello-0.9.0.zip", "hello.exe"), 3));
        await vm.ReloadAsync();
        Assert.False(hello.HasUpdate);
        await vm.UpdateAllCommand.ExecuteAsync(null);
        Assert.Equal("1.1.0", host.Installed.Find("hello")!.Version);

        // A link's channel installs that channel's release, not the one the card held before.
        store.Publish(v11, TestStore.Release("1.2.0-nightly.1", store.Zip("hello-1.2.0-nightly.1.zip", "hello.exe"), 4));
        await vm.ReloadAsync();
        await vm.HandleRequestAsync(LauncherRequest.Parse(["velroro://install/hello?channel=nightly"]));
        Assert.Equal(("1.2.0-nightly.1", "Nightly"), (host.Installed.Find("hello")!.Version, host.Installed.Find("hello")!.Channel));

        // With its folder gone, Launch marks the card MISSING.
        Directory.Delete(hello.InstallDir, recursive: true);
        hello.Launch();
        Assert.Equal("MISSING", hello.StatusChipText);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Switching_an_installed_apps_channel_is_saved_and_resolved_again()
    {
        using var store = new TestStore();
        // The nightly's hash "x" is never checked, since that release is only resolved.
        store.Publish(TestStore.Release("1.0.0", store.Zip("hello-1.0.0.zip", "hello.exe"), 1), TestStore.Release("1.1.0-nightly.1", "x", 2));
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        AppItemViewModel hello = await InstallHelloAsync(vm);
        var changed = new List<string?>();
        hello.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The channel is saved and InstalledText raised at once, while the nightly's LatestVersion
        // arrives later from a new resolve.
        hello.IsNightly = true;

        Assert.Equal("Nightly", new InstalledAppsStore(host.Paths).Find("hello")!.Channel);
        // The card's line is told to show the new channel.
        Assert.Contains(nameof(hello.InstalledText), changed);
        Assert.Equal("v1.0.0 · nightly", hello.InstalledText);
        await Wait.Until(() => hello.LatestVersion == "1.1.0-nightly.1");
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Uninstall_asks_first_and_removes_the_app_only_on_yes()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        AppItemViewModel hello = await InstallHelloAsync(vm);

        // Declining leaves the app installed; accepting removes record and folder and returns the
        // card to AVAILABLE.
        vm.Confirm = (_, _) => Task.FromResult(false);
        await hello.UninstallCommand.ExecuteAsync(null);
        Assert.True(hello.IsInstalled);

        vm.Confirm = (_, _) => Task.FromResult(true);
        await hello.UninstallCommand.ExecuteAsync(null);
        Assert.Equal((false, "AVAILABLE"), (hello.IsInstalled, hello.StatusChipText));
        Assert.Null(new InstalledAppsStore(host.Paths).Find("hello"));
        Assert.False(Directory.Exists(host.Engine.InstallDirFor("hello")));
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Saved_settings_reach_settings_json_and_a_changed_store_reloads_the_catalogue()
    {
        using var store = new TestStore();
        store.PublishHello();
        using var other = new TestStore();
        other.Publish();
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        string? verified = null;
        // Stands in for the settings dialog: it edits the dialog's view model, runs Verify against
        // the other store and returns true so the changes are saved.
        vm.ShowSettings = async settings =>
        {
            settings.StoreUrl = other.StoreDir;
            settings.AccessToken = "tok3n";
            settings.CheckIntervalHours = 500;
            await settings.VerifyCommand.ExecuteAsync(null);
            verified = settings.VerifyText;
            return true;
        };

        await vm.OpenSettingsCommand.ExecuteAsync(null);

        Assert.Equal("Signed in as token (2 apps, private included).", verified);
        LauncherSettings saved = new SettingsStore(store.Paths).Load();
        // The 500-hour interval is expected saved as 168, and the token only in protected form.
        Assert.Equal((other.StoreDir, 168, "tok3n"), (saved.StoreUrl, saved.CheckIntervalHours, SettingsStore.UnprotectToken(saved)));
        Assert.DoesNotContain("tok3n", File.ReadAllText(store.Paths.SettingsFile));
        // The other store publishes no build of hello.
        Assert.Equal("NO BUILD", vm.AllApps.Single(a => a.Name == "hello").StatusChipText);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Cycling_the_theme_goes_system_light_dark_applies_and_saves_each()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        var seen = new List<(string, string?, ThemeVariant?)>();

        // Starting from System, three presses give Light, Dark and System again; System is saved
        // as no theme and applied as ThemeVariant.Default.
        for (int i = 0; i < 3; i++)
        {
            vm.CycleThemeCommand.Execute(null);
            seen.Add((vm.ThemeMode, new SettingsStore(store.Paths).Load().Theme, Application.Current!.RequestedThemeVariant));
        }

        Assert.Equal([("Light", "Light", ThemeVariant.Light), ("Dark", "Dark", ThemeVariant.Dark), ("System", null, ThemeVariant.Default)], seen);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task The_palette_filters_on_its_query_and_runs_the_chosen_item()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();
        MainWindowViewModel vm = await OpenAsync(host);
        CommandPaletteViewModel palette = vm.Palette;

        palette.Open();
        int all = palette.Items.Count;
        palette.Query = "notes";
        Assert.InRange(palette.Items.Count, 1, all - 1);
        Assert.Equal(("Jump to", "Notes"), (palette.Items[0].Group, palette.Items[0].Title));
        // After moving the selection up, running it still picks Notes, closes the palette and
        // selects that app.
        palette.MoveSelection(-1);
        palette.RunSelected();

        Assert.False(palette.IsOpen);
        Assert.Equal("notes", vm.SelectedApp?.Name);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task The_logs_page_shows_recent_lines_and_the_daily_log_file()
    {
        using var store = new TestStore();
        AppLog.Initialize(new LauncherSettings(), store.Paths);
        var logs = new LogsViewModel();

        AppLog.For("test").Information("Logged for {Test}", "the logs page");
        // The rendered message quotes its string argument.
        await Wait.Until(() => logs.Recent.Any(l => l.Message == "Logged for \"the logs page\""));
        // Logging is shut down before the files on disk are read.
        AppLog.Shutdown();

        Assert.Equal(Path.Combine(store.DataDir, "logs"), logs.Directory);
        Assert.Equal($"launcher-{DateTime.Now:yyyyMMdd}.log", Assert.Single(logs.Files).Name);
        Assert.Contains("Logged for", File.ReadAllText(logs.Files[0].FullName));
    }
}
