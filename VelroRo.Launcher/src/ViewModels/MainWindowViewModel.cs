/*
 * Keeps the launcher's application list and drives everything the main window shows. Installed
 * applications are read from disk first, so the list works before and without the store. Each
 * reload then merges the store catalogue into the same items, loads icons, checks the account
 * identity and resolves update state. A timer repeats the reload. `AllApps` holds every item, and
 * `ApplyFilter` rebuilds `Visible` from it using the selected group and the search text. Install,
 * uninstall and launch requests, update-all, theme changes and settings all act on the same
 * `AllApps` items through `AppItemViewModel`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Launcher.Core;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;

namespace VelroRo.Launcher.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
	/// <summary>
	/// Asks the user a yes/no question; the view owns the dialog.
	/// </summary>
	public Func<string, string, Task<bool>> Confirm { get; set; } = (_, _) => Task.FromResult(true);

	/// <summary>
	/// Shows the settings dialog; true when the user saved.
	/// </summary>
	public Func<SettingsViewModel, Task<bool>> ShowSettings { get; set; } = _ => Task.FromResult(false);

	/// <summary>
	/// Holds one item per application name, whether it comes from the catalogue, the install
	/// records or both; `Visible` is never edited directly but rebuilt from this list by
	/// ApplyFilter.
	/// </summary>
	public ObservableCollection<AppItemViewModel> AllApps { get; } = [];
	public ObservableCollection<AppItemViewModel> Visible { get; } = [];

	private readonly DispatcherTimer _checkTimer;
	/// <summary>
	/// The source belonging to the newest reload; starting a reload cancels the previous one, and
	/// only the reload that still owns this field may clear IsBusy.
	/// </summary>
	private CancellationTokenSource? _refresh;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedGroupTitle))]
	private GroupViewModel _selectedGroup;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
	private AppItemViewModel? _selectedApp;

	[ObservableProperty]
	private string _search = string.Empty;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCatalogue))]
	private bool _showLogs;

	[ObservableProperty]
	private bool _isBusy;

	[ObservableProperty]
	private string _statusText = "";

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasCatalogueError))]
	private string? _catalogueError;

	[ObservableProperty]
	private string _identityText = "anonymous";

	[ObservableProperty]
	private bool _isSignedIn;

	[ObservableProperty]
	private int _updatesCount;

	public MainWindowViewModel(LauncherHost host)
	{
		Host = host;
		Palette = new CommandPaletteViewModel(this);
		Logs = new LogsViewModel();

		Groups =
		[
			new GroupViewModel("all", "All applications", "fa-solid fa-layer-group", _ => true),
			new GroupViewModel("installed", "Installed", "fa-solid fa-circle-check", a => a.IsInstalled),
			new GroupViewModel("updates", "Updates", "fa-solid fa-cloud-arrow-down", a => a.HasUpdate),
			new GroupViewModel("desktop", "Desktop apps", "fa-solid fa-window-maximize", a => a.IsDesktop, startsSection: true),
			new GroupViewModel("web", "Web apps", "fa-solid fa-globe", a => a.IsWeb),
		];
		_selectedGroup = Groups[0];

		// The interval is at least one hour, so a setting of 0 or a negative value checks hourly.
		_checkTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(Math.Max(1, host.Settings.CheckIntervalHours)) };
		_checkTimer.Tick += (_, _) => _ = ReloadAsync(checkUpdates: true);
		_checkTimer.Start();

		// Installed applications show up at once from local records; the catalogue reload that
		// follows is not awaited, so construction does not wait on the network.
		LoadInstalledOnly();
		_ = ReloadAsync(checkUpdates: true);
	}

	public LauncherHost Host { get; }

	public CommandPaletteViewModel Palette { get; }

	public LogsViewModel Logs { get; }

	public string Version => AppInfo.Version;

	/// <summary>
	/// Any setting other than exactly "Nightly" is shown as Stable.
	/// </summary>
	public string DefaultChannel => Host.Settings.DefaultChannel == "Nightly" ? "Nightly" : "Stable";

	public string StoreLabel => Host.Store.IsLocalFolder ? "local store" : new Uri(Host.Store.StoreUrl).Host;

	public string InstallRoot => Host.Engine.InstallRoot;

	/// <summary>
	/// Set by the view so Exit can close the window.
	/// </summary>
	public Action? ExitRequested { get; set; }

	/// <summary>
	/// Tells the tray icon what it should say.
	/// </summary>
	public Action<string>? TrayTextChanged { get; set; }

	/// <summary>
	/// Asks the user a yes/no question.
	/// </summary>
	public Task<bool> ConfirmAsync(string title, string message) => Confirm(title, message);

	public IReadOnlyList<GroupViewModel> Groups { get; }

	public bool ShowCatalogue => !ShowLogs;

	public bool HasSelection => SelectedApp is not null;

	public bool HasCatalogueError => !string.IsNullOrEmpty(CatalogueError);

	public string SelectedGroupTitle => SelectedGroup.Label;

	public bool IsEmpty => Visible.Count == 0;

	/// <summary>
	/// Order of precedence: a catalogue error wins, then an empty search gives a message chosen by
	/// group, and otherwise the search filtered everything out.
	/// </summary>
	public string EmptyText => HasCatalogueError
		? "The store could not be reached. Installed applications still work; check the store URL in Settings."
		: string.IsNullOrWhiteSpace(Search)
			? (SelectedGroup.Key is "updates" ? "Everything is up to date." : SelectedGroup.Key is "installed" ? "Nothing installed yet. Pick an application and press Install." : "No applications.")
			: "Nothing matches the filter.";

	public string CountsText
	{
		get
		{
			var installed = AllApps.Count(a => a.IsInstalled);
			// For example, 12 apps with 5 installed and 1 update gives "12 apps · 5 installed · 1
			// update"; with 0 updates the last part is left out.
			return $"{AllApps.Count} apps · {installed} installed" + (UpdatesCount > 0 ? $" · {UpdatesCount} update{(UpdatesCount == 1 ? "" : "s")}" : "");
		}
	}

	partial void OnSelectedGroupChanged(GroupViewModel value) => ApplyFilter();

	partial void OnSearchChanged(string value) => ApplyFilter();

	/// <summary>
	/// Rebuilds `Visible` as the apps that pass the group filter and the search, sorted by display
	/// name ignoring case; IsEmpty and EmptyText are raised by hand because they depend on
	/// `Visible` and Search.
	/// </summary>
	private void ApplyFilter()
	{
		var query = Search.Trim();
		var selected = SelectedApp;

		Visible.Clear();
		foreach (var app in AllApps
			.Where(SelectedGroup.Filter)
			.Where(a => Matches(a, query))
			.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase))
		{
			Visible.Add(app);
		}

		// The selection is captured before Clear; it is dropped only when the item no longer
		// passes the filter, so a selection that is still visible stays.
		if (selected is not null && !Visible.Contains(selected))
		{
			SelectedApp = null;
		}

		OnPropertyChanged(nameof(IsEmpty));
		OnPropertyChanged(nameof(EmptyText));
	}

	/// <summary>
	/// The query is already trimmed, so a search of only spaces matches every app.
	/// </summary>
	private static bool Matches(AppItemViewModel app, string query)
		=> query.Length == 0 ||
		   app.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
		   app.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
		   app.Tagline.Contains(query, StringComparison.OrdinalIgnoreCase) ||
		   app.TagsText.Contains(query, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Stores a count in each group's Count using that group's filter, and refreshes the footer
	/// text and the tray text.
	/// </summary>
	public void RecountGroups()
	{
		foreach (var group in Groups)
		{
			group.Count = AllApps.Count(group.Filter);
		}

		UpdatesCount = AllApps.Count(a => a.HasUpdate);
		OnPropertyChanged(nameof(CountsText));
		TrayTextChanged?.Invoke(AppInfo.DisplayName + (UpdatesCount > 0 ? $" · {UpdatesCount} update{(UpdatesCount == 1 ? "" : "s")} available" : ""));

		// Only these two groups depend on install and update state, which is what changes between
		// calls here, so only they need re-filtering.
		if (SelectedGroup.Key is "installed" or "updates")
		{
			ApplyFilter();
		}
	}

	public void RevealAndSelect(AppItemViewModel item)
	{
		ShowLogs = false;
		// If the item is hidden by the group or the search, the search is cleared and the All
		// group is selected; each of these setters runs ApplyFilter, so the item is in `Visible`
		// before it is selected.
		if (!SelectedGroup.Filter(item) || !Visible.Contains(item))
		{
			Search = string.Empty;
			SelectedGroup = Groups[0];
		}

		SelectedApp = item;
	}

	public void RemoveItem(AppItemViewModel item)
	{
		AllApps.Remove(item);
		ApplyFilter();
		RecountGroups();
	}

	private void LoadInstalledOnly()
	{
		foreach (var installed in Host.Installed.Load())
		{
			// A null store entry marks an item known only from its install record until Merge
			// matches it to the catalogue.
			AllApps.Add(new AppItemViewModel(this, null, installed));
		}

		LoadCachedIcons();
		ApplyFilter();
		RecountGroups();
	}

	[RelayCommand(AllowConcurrentExecutions = true)]
	private Task RefreshAsync() => ReloadAsync(checkUpdates: true);

	public async Task ReloadAsync(bool checkUpdates = true)
	{
		_refresh?.Cancel();
		var cts = _refresh = new CancellationTokenSource();
		var ct = cts.Token;

		// IsBusy stays true across overlapping reloads, because only the newest one clears it.
		IsBusy = true;
		SetStatus("Loading catalogue…");

		try
		{
			IReadOnlyList<StoreApp> catalogue;
			try
			{
				catalogue = await Host.Store.GetAppsAsync(ct);
				CatalogueError = null;
			}
			catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException)
			{
				if (ct.IsCancellationRequested)
				{
					return;
				}

				// Offline is not fatal: the installed applications still launch.
				CatalogueError = ex.Message;
				AppLog.For("store").Warning("Catalogue unavailable: {Error}", ex.Message);
				SetStatus("Store unreachable");
				OnPropertyChanged(nameof(EmptyText));
				// Returning here still runs the finally block, so IsBusy is cleared; items already
				// in the list are kept.
				return;
			}

			// Merging comes before the icon download so that items new in the catalogue get icons
			// in the same pass.
			Merge(catalogue);
			AppLog.For("store").Information("Catalogue loaded: {Count} apps from {Store}", catalogue.Count, Host.Store.StoreUrl);
			await LoadIconsAsync(ct);
			// The identity check is not awaited and shares this reload's token, so a newer reload
			// cancels it too.
			_ = RefreshIdentityAsync(ct);

			if (checkUpdates)
			{
				SetStatus("Checking for updates…");
				// Versions changed on disk are picked up first, so the update state resolved next
				// compares against the version that is actually installed.
				SyncInstalledVersions();

				// Only desktop apps listed in the catalogue are resolved, at most four at once;
				// ToList takes a snapshot so the loop does not enumerate the observable collection
				// while it runs.
				await Parallel.ForEachAsync(
					AllApps.Where(a => a.IsDesktop && a.InCatalogue).ToList(),
					new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
					async (app, token) => await app.ResolveAsync(token));

				foreach (var app in AllApps)
				{
					app.RefreshRunning();
				}
			}

			RecountGroups();
			SetStatus(UpdatesCount > 0 ? $"{UpdatesCount} update{(UpdatesCount == 1 ? "" : "s")} available" : $"Up to date · {DateTime.Now:HH:mm}");
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// A reload that has been replaced must leave IsBusy alone, because the newer reload is
			// still running.
			if (ReferenceEquals(_refresh, cts))
			{
				IsBusy = false;
			}
		}
	}

	private void Merge(IReadOnlyList<StoreApp> catalogue)
	{
		// Install records and existing items are keyed by name ignoring case, so "Editor" in the
		// catalogue matches "editor" on disk.
		var installed = Host.Installed.Load().ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
		var existing = AllApps.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var app in catalogue)
		{
			seen.Add(app.Name);
			installed.TryGetValue(app.Name, out var local);

			if (existing.TryGetValue(app.Name, out var item))
			{
				// Existing items are updated in place rather than replaced, which keeps the
				// selection and any bindings to the item.
				item.Apply(app, local);
			}
			else
			{
				AllApps.Add(new AppItemViewModel(this, app, local));
			}
		}

		// Installed outside the catalogue (an external app): keep it once.
		foreach (var local in installed.Values.Where(r => !seen.Contains(r.Name)))
		{
			// Install records with no catalogue entry become store-less items, or update the item
			// that already exists for that name.
			if (existing.TryGetValue(local.Name, out var item))
			{
				item.Apply(null, local);
			}
			else
			{
				AllApps.Add(new AppItemViewModel(this, null, local));
			}
		}

		// Removed from the catalogue and not installed: out of the list.
		foreach (var item in AllApps.Where(a => !seen.Contains(a.Name) && !a.IsInstalled).ToList())
		{
			// Items that are gone from the catalogue but still installed stay; the removal works
			// on a ToList snapshot because the collection cannot change while it is being
			// enumerated.
			AllApps.Remove(item);
		}

		ApplyFilter();
		RecountGroups();
	}

	/// <summary>
	/// Picks up installed versions that changed on disk since the last pass.
	/// </summary>
	private void SyncInstalledVersions()
	{
		foreach (var item in AllApps.Where(a => a.Installed is not null))
		{
			// Returns true when the recorded version changed; the item then reapplies its own
			// store entry and record so its derived state is refreshed.
			if (Host.Engine.SyncInstalledVersion(item.Installed!))
			{
				item.Apply(item.Store, item.Installed);
			}
		}
	}

	/// <summary>
	/// Disk only, with no network: uses `&lt;IconsDirectory&gt;/&lt;Name&gt;.png` for items that
	/// have no icon yet.
	/// </summary>
	private void LoadCachedIcons()
	{
		foreach (var app in AllApps.Where(a => !a.HasIcon))
		{
			var file = Path.Combine(Host.Paths.IconsDirectory, app.Name + ".png");
			if (File.Exists(file))
			{
				app.SetIcon(LoadBitmap(file));
			}
		}
	}

	private async Task LoadIconsAsync(CancellationToken ct)
	{
		foreach (var app in AllApps.Where(a => a.Store is not null).ToList())
		{
			var file = Path.Combine(Host.Paths.IconsDirectory, app.Name + ".png");
			// A download is skipped only when an icon is shown and the cached file is less than a
			// day old; a file written 30 hours ago is fetched again.
			if (app.HasIcon && File.Exists(file) && File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddDays(-1))
			{
				continue;
			}

			try
			{
				if (await Host.Store.DownloadIconAsync(app.Store!, file, ct))
				{
					app.SetIcon(LoadBitmap(file));
				}
				else if (File.Exists(file) && !app.HasIcon)
				{
					app.SetIcon(LoadBitmap(file));
				}
			}
			catch (Exception ex) when (ex is HttpRequestException or IOException)
			{
				// A failed icon is logged and the loop goes on to the next app; cancellation is
				// not caught here and ends the reload.
				AppLog.For("store").Debug("Icon of {App} not loaded: {Error}", app.Name, ex.Message);
			}
		}
	}

	/// <summary>
	/// Returns null when the file cannot be read or decoded, so a bad cached icon leaves the app
	/// without an icon instead of throwing.
	/// </summary>
	private static Bitmap? LoadBitmap(string file)
	{
		try
		{
			return new Bitmap(file);
		}
		catch (Exception)
		{
			return null;
		}
	}

	private async Task RefreshIdentityAsync(CancellationToken ct)
	{
		try
		{
			var identity = await Host.Store.GetIdentityAsync(ct);
			IsSignedIn = identity.Authenticated;
			// Kind "unknown" shows whether a token is configured; any other kind shows "Name
			// (Kind)", or only the kind when there is no name.
			IdentityText = identity.Kind switch
			{
				"unknown" => Host.Settings.HasAccessToken ? "token set" : "anonymous",
				"anonymous" => "anonymous",
				_ => string.IsNullOrEmpty(identity.Name) ? identity.Kind : identity.Name + " (" + identity.Kind + ")",
			};
		}
		catch (UnauthorizedAccessException)
		{
			IsSignedIn = false;
			IdentityText = "token rejected";
			AppLog.For("store").Warning("The store rejected the access token");
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException)
		{
			// Cancellation from a newer reload is silent; other failures leave the previous
			// identity text in place.
			if (!ct.IsCancellationRequested)
			{
				AppLog.For("store").Debug("Identity not checked: {Error}", ex.Message);
			}
		}
	}

	public void SetStatus(string text) => StatusText = text;

	/// <summary>
	/// Carries out an install, uninstall or launch request.
	/// </summary>
	public async Task HandleRequestAsync(LauncherRequest request)
	{
		if (request.App is null)
		{
			return;
		}

		AppLog.For("app").Information("Request: {Url}", request.ToUrl());
		var item = AllApps.FirstOrDefault(a => a.Name.Equals(request.App, StringComparison.OrdinalIgnoreCase));
		if (item is null)
		{
			// An unknown name triggers one full reload in case the catalogue gained the app, then
			// the lookup is tried once more.
			await ReloadAsync(checkUpdates: true);
			item = AllApps.FirstOrDefault(a => a.Name.Equals(request.App, StringComparison.OrdinalIgnoreCase));
		}

		if (item is null)
		{
			SetStatus($"Unknown application '{request.App}'");
			// Used only as a message; the answer is ignored.
			await ConfirmAsync("Unknown application", $"The store has no application named '{request.App}'.");
			return;
		}

		RevealAndSelect(item);
		if (request.Channel is not null && item.HasChannelChoice)
		{
			// The channel is applied only when the item offers a choice; any value other than
			// "nightly", ignoring case, selects Stable.
			item.Channel = request.Channel.Equals("nightly", StringComparison.OrdinalIgnoreCase) ? "Nightly" : "Stable";
		}

		switch (request.Action)
		{
			case LauncherAction.Install:
				if (item.Latest is null || request.Channel is not null)
				{
					// Without a latest version resolved on the requested channel, CanInstall and
					// HasUpdate cannot be judged.
					await item.ResolveAsync(CancellationToken.None);
				}

				// Installs when the app can be installed and is either missing or out of date; an
				// up-to-date installed app only gets a status message.
				if (item.CanInstall && (!item.IsInstalled || item.HasUpdate))
				{
					await item.InstallAsync();
				}
				else if (item.IsInstalled)
				{
					SetStatus($"{item.DisplayName} {item.InstalledVersion} is already installed");
				}
				break;

			case LauncherAction.Uninstall:
				if (item.IsInstalled)
				{
					await item.UninstallAsync();
				}
				break;

			// A launch request for an app that cannot be launched does nothing.
			case LauncherAction.Launch:
				if (item.CanLaunch)
				{
					item.Launch();
				}
				break;
		}
	}

	[RelayCommand]
	private async Task UpdateAllAsync()
	{
		SetStatus("Checking for updates…");
		SyncInstalledVersions();

		try
		{
			await Parallel.ForEachAsync(
				AllApps.Where(a => a.IsDesktop && a.InCatalogue && a.IsInstalled).ToList(),
				new ParallelOptions { MaxDegreeOfParallelism = 4 },
				async (app, token) => await app.ResolveAsync(token));
		}
		catch (OperationCanceledException)
		{
			return;
		}

		var updates = AllApps.Where(a => a.CanUpdate).ToList();
		if (updates.Count == 0)
		{
			SetStatus("Everything is up to date");
			return;
		}

		foreach (var app in updates)
		{
			await app.InstallAsync();
		}

		RecountGroups();
	}

	[RelayCommand]
	private void ToggleLogs() => ShowLogs = !ShowLogs;

	public string ThemeMode => ThemeModes.Normalize(Host.Settings.Theme);

	public string ThemeIcon => ThemeModes.Icon(Host.Settings.Theme);

	public string ThemeTip
	{
		get
		{
			// The tips follow the cycle Light, Dark, System, then Light again.
			return ThemeMode switch
			{
				"Light" => "Theme: light — switch to dark (Ctrl+Shift+L)",
				"Dark" => "Theme: dark — switch to system (Ctrl+Shift+L)",
				_ => "Theme: system, follows Windows — switch to light (Ctrl+Shift+L)",
			};
		}
	}

	[RelayCommand]
	private void CycleTheme() => SetTheme(ThemeModes.Next(Host.Settings.Theme));

	[RelayCommand]
	private void SetTheme(string mode)
	{
		mode = ThemeModes.Normalize(mode);
		// System mode is stored as null; the settings are saved before the theme is applied and
		// the bound properties are raised.
		Host.Settings.Theme = mode == "System" ? null : mode;
		Host.Settings.ThemeVersion = 2;
		Host.SaveSettings(Host.Settings);
		App.ApplyTheme(Host.Settings.Theme);
		NotifyThemeChanged();
		AppLog.For("app").Debug("Theme mode set to {Theme}", mode);
	}

	private void NotifyThemeChanged()
	{
		OnPropertyChanged(nameof(ThemeMode));
		OnPropertyChanged(nameof(ThemeIcon));
		OnPropertyChanged(nameof(ThemeTip));
	}

	[RelayCommand]
	private async Task OpenSettingsAsync()
	{
		// Nothing changes unless the dialog reports a save; Apply copies the edits into the
		// settings and reports whether the store changed.
		var vm = new SettingsViewModel(Host);
		if (!await ShowSettings(vm))
		{
			return;
		}

		var storeChanged = vm.Apply();
		Host.SaveSettings(Host.Settings);
		App.ApplyTheme(Host.Settings.Theme);
		NotifyThemeChanged();

		// The running timer takes the new interval, using the same one-hour minimum as at startup.
		_checkTimer.Interval = TimeSpan.FromHours(Math.Max(1, Host.Settings.CheckIntervalHours));

		// Autostart is changed only on Windows and outside a sandbox; registry or permission
		// failures are logged and do not stop the rest of the settings from applying.
		if (OperatingSystem.IsWindows() && !Host.Paths.Sandboxed)
		{
			try
			{
				WindowsIntegration.SetStartWithWindows(Host.Settings.StartWithWindows, InstallEngine.LauncherExecutable);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
			{
				AppLog.For("app").Warning(ex, "Autostart not changed");
			}
		}

		OnPropertyChanged(nameof(StoreLabel));
		OnPropertyChanged(nameof(InstallRoot));
		OnPropertyChanged(nameof(DefaultChannel));

		// The catalogue is reloaded only when the store changed; other settings take effect
		// without a network round trip.
		if (storeChanged)
		{
			await ReloadAsync(checkUpdates: true);
		}
	}

	[RelayCommand]
	private void OpenStore()
	{
		// A local-folder store has no page to open; otherwise the store URL is handed to the shell
		// so the default handler opens it.
		if (Host.Store.IsLocalFolder)
		{
			return;
		}

		Process.Start(new ProcessStartInfo(Host.Store.StoreUrl) { UseShellExecute = true });
	}

	[RelayCommand]
	private void Exit() => ExitRequested?.Invoke();

	public void Shutdown()
	{
		// Stops the periodic checks and cancels any reload still running, which also cancels its
		// identity check.
		_checkTimer.Stop();
		_refresh?.Cancel();
	}
}
