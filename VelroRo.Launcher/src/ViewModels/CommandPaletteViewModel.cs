// The command palette. The navigation and actions the main window already has,
// gathered into one keyboard-driven list.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelroRo.Launcher.ViewModels;

public sealed record PaletteItem(string Group, string Icon, string Title, string Hint, string Shortcut,
    Action Run);

public sealed partial class CommandPaletteViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    private readonly List<PaletteItem> _all = new();
    private string _query = string.Empty;

    public string Query
    {
        get => _query;
        set { if (SetProperty(ref _query, value)) Filter(); }
    }

    [ObservableProperty] bool _isOpen;
    [ObservableProperty] ObservableCollection<PaletteItem> _items = new();
    [ObservableProperty] PaletteItem? _selectedItem;

    public CommandPaletteViewModel(MainWindowViewModel main) => _main = main;

    /// <summary>
    /// Open rebuilds _all from the main window's current state, then clears the query; the explicit
    /// Filter call is still needed because assigning an already empty Query does not trigger
    /// Filter.
    /// </summary>
    public void Open()
    {
        BuildItems();
        Query = string.Empty;
        Filter();
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    /// <summary>
    /// With no selection the index starts at -1, so a delta of 1 picks the first item; the clamp
    /// stops at either end instead of wrapping, e.g. with 5 items and index 4, delta +1 gives
    /// Clamp(5, 0, 4) = 4.
    /// </summary>
    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        var i = SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
        SelectedItem = Items[Math.Clamp(i + delta, 0, Items.Count - 1)];
    }

    public void RunSelected()
    {
        // Falls back to the first shown item when nothing is selected; the palette is closed
        // before the action runs.
        var item = SelectedItem ?? Items.FirstOrDefault();
        if (item == null) return;
        Close();
        item.Run();
    }

    private void BuildItems()
    {
        _all.Clear();
        var vm = _main;
        // The "Selected" entries appear only while the main window has an app selected.
        var app = vm.SelectedApp;
        if (app != null)
        {
            var label = app.DisplayName;
            if (app.IsWeb)
                _all.Add(new("Selected", "fa-solid fa-arrow-up-right-from-square", "Open web app",
                    app.Homepage ?? "", "", () => app.PrimaryCommand.Execute(null)));
            // Update and install are exclusive: when CanUpdate holds, no install entry is added
            // even if CanInstall is true.
            if (app.CanUpdate)
                _all.Add(new("Selected", "fa-solid fa-cloud-arrow-down", "Update to " + app.LatestVersion,
                    label, "", () => app.InstallAsync()));
            else if (app.CanInstall && !app.IsInstalled)
                _all.Add(new("Selected", "fa-solid fa-download", "Install " + app.LatestVersion,
                    label, "", () => app.InstallAsync()));
            if (app.CanLaunch)
                _all.Add(new("Selected", "fa-solid fa-play", "Launch", label, "", app.Launch));
            if (app.IsInstalled)
            {
                _all.Add(new("Selected", "fa-solid fa-folder-open", "Open install folder",
                    app.InstallDir, "", () => app.OpenFolderCommand.Execute(null)));
                _all.Add(new("Selected", "fa-solid fa-trash", "Uninstall", label,
                    "", () => app.UninstallAsync()));
            }
            if (app.HasChannelChoice)
            {
                // Offers only the opposite channel, so a stable app gets "Switch to nightly
                // channel", which sets Channel to "Nightly".
                var other = app.IsStable ? "Nightly" : "Stable";
                _all.Add(new("Selected", "fa-solid fa-code-branch",
                    "Switch to " + other.ToLowerInvariant() + " channel", label, "", () => app.Channel = other));
            }
            if (app.HasPageUrl)
                _all.Add(new("Selected", "fa-solid fa-store", "Open store page", app.PageUrl ?? "",
                    "", () => app.OpenPageCommand.Execute(null)));
            if (app.HasRepoUrl)
                _all.Add(new("Selected", "fa-solid fa-code-branch", "Open repository", app.RepoUrl ?? "",
                    "", () => app.OpenRepoCommand.Execute(null)));
        }

        // Jump to any app the filters are hiding.
        foreach (var item in vm.AllApps)
        {
            // Only non-empty facts are joined with " · ", so an installed app with an update shows
            // its kind label, the installed version and "update", while an uninstalled app without
            // one shows just its kind label.
            var facts = string.Join(" · ", new[]
            {
                item.KindLabel,
                item.IsInstalled ? "installed " + item.InstalledVersion : "",
                item.HasUpdate ? "update" : ""
            }.Where(s => !string.IsNullOrEmpty(s)));
            _all.Add(new("Jump to", item.KindIcon, item.DisplayName, facts, "",
                () => vm.RevealAndSelect(item)));
        }

        foreach (var group in vm.Groups)
        {
            // Choosing a group also leaves the logs view, because ShowLogs is cleared before
            // SelectedGroup is set.
            _all.Add(new("Groups", group.Icon, group.Label,
                $"{group.Count} applications", "", () => { vm.ShowLogs = false; vm.SelectedGroup = group; }));
        }

        _all.Add(new("App", "fa-solid fa-arrows-rotate", "Refresh catalogue",
            "reload the store and check for updates", "F5", () => vm.RefreshCommand.Execute(null)));
        _all.Add(new("App", "fa-solid fa-cloud-arrow-down", "Update all",
            $"{vm.UpdatesCount} available", "Ctrl+U", () => vm.UpdateAllCommand.Execute(null)));
        _all.Add(new("App", "fa-solid fa-circle-half-stroke", "Cycle theme",
            "system → light → dark", "Ctrl+Shift+L", () => vm.CycleThemeCommand.Execute(null)));
        _all.Add(new("App", Services.ThemeModes.Icon("System"), "Theme: system", "follows Windows", "",
            () => vm.SetThemeCommand.Execute("System")));
        _all.Add(new("App", Services.ThemeModes.Icon("Light"), "Theme: light", "remembered for next start", "",
            () => vm.SetThemeCommand.Execute("Light")));
        _all.Add(new("App", Services.ThemeModes.Icon("Dark"), "Theme: dark", "remembered for next start", "",
            () => vm.SetThemeCommand.Execute("Dark")));
        // The title reflects ShowLogs when the list is built, and the list is rebuilt on each
        // Open.
        _all.Add(new("App", "fa-solid fa-scroll", vm.ShowLogs ? "Back to applications" : "Show logs",
            "recent events and log files", "Ctrl+L", () => vm.ToggleLogsCommand.Execute(null)));
        _all.Add(new("App", "fa-solid fa-gear", "Settings", "store, sign in, install folder, tray", "Ctrl+,",
            () => vm.OpenSettingsCommand.Execute(null)));
        if (!vm.Host.Store.IsLocalFolder)
            _all.Add(new("App", "fa-solid fa-store", "Open the store in a browser",
                vm.Host.Store.StoreUrl, "", () => vm.OpenStoreCommand.Execute(null)));
        // Launcher update entries are added only when an updater exists; the task from CheckAsync
        // is discarded.
        var updater = AutoUpdate.Updater.Current;
        if (updater != null)
        {
            var channel = $"{updater.Build.Version} · {updater.Channel.ToString().ToLowerInvariant()} channel";
            _all.Add(new("App", "fa-solid fa-rotate", "Check for launcher updates", channel,
                "", () => _ = updater.CheckAsync()));
            var other = updater.Channel == AutoUpdate.UpdateChannel.Stable
                ? AutoUpdate.UpdateChannel.Nightly : AutoUpdate.UpdateChannel.Stable;
            _all.Add(new("App", "fa-solid fa-code-branch", "Switch launcher to " + other.ToString().ToLowerInvariant() + " updates",
                other == AutoUpdate.UpdateChannel.Nightly ? "latest commit" : "tagged releases only", "",
                () => updater.Channel = other));
        }
        _all.Add(new("App", "fa-solid fa-power-off", "Exit launcher", "also leaves the tray", "",
            () => vm.ExitCommand.Execute(null)));
    }

    private void Filter()
    {
        // A query that is empty or only whitespace shows _all in build order.
        var query = Query.Trim();
        IEnumerable<PaletteItem> shown;
        if (string.IsNullOrEmpty(query))
            shown = _all;
        else
        {
            // Prefix, then substring, then subsequence match, best score first.
            shown = _all
                .Select(i => (item: i, score: Score(i, query)))
                .Where(t => t.score > 0)
                .OrderByDescending(t => t.score)
                .Select(t => t.item);
        }
        // At most 14 entries are shown; OrderByDescending is stable, so equal scores keep build
        // order.
        Items = new ObservableCollection<PaletteItem>(shown.Take(14));
        SelectedItem = Items.FirstOrDefault();
    }

    /// <summary>
    /// A hint match counts half, so a hint prefix scores 150, below a title substring at 200 but
    /// above a title subsequence at 100.
    /// </summary>
    private static int Score(PaletteItem item, string query)
    {
        var best = Score(item.Title, query);
        var hint = Score(item.Hint, query) / 2;
        return Math.Max(best, hint);
    }

    /// <summary>
    /// Case-insensitive tiers: prefix 300, substring 200, subsequence 100, otherwise 0, which
    /// Filter drops. For "Update all", "upd" gives 300, "all" gives 200 and "ual" gives 100.
    /// </summary>
    private static int Score(string text, string query)
    {
        if (text.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 300;
        if (text.Contains(query, StringComparison.OrdinalIgnoreCase)) return 200;
        // Subsequence: every query character appears in order.
        var i = 0;
        // A greedy scan in which each text character advances i at most once, so repeated query
        // letters need repeated matches in the text.
        foreach (var c in text)
        {
            if (i < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[i])) i++;
        }
        return i == query.Length ? 100 : 0;
    }
}
