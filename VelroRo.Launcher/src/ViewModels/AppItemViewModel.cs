/*
 * Backs one launcher row by combining an optional store catalogue entry with an optional installed
 * record, and derives every label, flag and command state the card binds to from those two plus
 * the resolved release for the chosen channel. Apply swaps in new store and installed data, picks
 * a usable channel, checks the disk and raises change notifications for the many computed
 * properties. ResolveAsync fetches the latest release for the channel through the engine off the
 * UI thread and writes it back on the UI thread. The install, uninstall and launch commands call
 * the same engine, with IsBusy blocking overlapping work and _work existing only while an install
 * runs so Cancel can stop it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;

namespace VelroRo.Launcher.ViewModels;

/// <summary>
/// One row in the launcher: a catalogue app (store entry) and/or something already installed on disk.
/// One of the two may be null (installed but no longer listed; listed but not installed).
/// </summary>
public sealed partial class AppItemViewModel : ObservableObject
{
    /// <summary>
    /// The owning window model: supplies Host (engine, installed-record store, paths), the status
    /// bar, confirmation dialogs and the group recount that every finished action triggers.
    /// </summary>
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Created at the start of each install and disposed and nulled in its finally block, so Cancel
    /// does nothing outside an install, uninstall included.
    /// </summary>
    private CancellationTokenSource? _work;

    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _tagline = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _tagsText = "";
    [ObservableProperty] private Bitmap? _icon;
    /// <summary>
    /// Every Can* flag and the status chip depend on this, so all actions on the card are disabled
    /// while any work runs.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(CanPrimary), nameof(CanUpdate), nameof(CanLaunch),
        nameof(CanUninstall), nameof(StatusChipText), nameof(StatusIsAccent), nameof(StatusIsRunning))]
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [NotifyPropertyChangedFor(nameof(StatusChipText))] [ObservableProperty] private string _phaseText = "";
    [NotifyPropertyChangedFor(nameof(HasError))] [ObservableProperty] private string? _error;
    [NotifyPropertyChangedFor(nameof(StatusChipText), nameof(StatusIsRunning), nameof(CanUninstall))]
    [ObservableProperty] private bool _isRunning;
    [NotifyPropertyChangedFor(nameof(StatusChipText), nameof(StatusIsWarn), nameof(CanLaunch), nameof(CanPrimary))]
    [ObservableProperty] private bool _isMissingOnDisk;

    /// <summary>
    /// Changing the resolved release changes update detection, the primary button and the chip,
    /// hence the long dependency list.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(LatestVersion), nameof(LatestText), nameof(HasUpdate), nameof(CanInstall),
        nameof(StatusChipText), nameof(StatusIsRunning), nameof(StatusIsAccent), nameof(StatusIsWarn),
        nameof(PrimaryActionText), nameof(HasLatest), nameof(LatestSizeText), nameof(CanPrimary),
        nameof(LatestPublishedText), nameof(LatestNotesUrl), nameof(HasLatestNotes), nameof(CanUpdate))]
    [ObservableProperty] private ResolvedRelease? _latest;

    /// <summary>Why <see cref="Latest"/> is empty, when the last resolve failed (rate limit, no network...).
    /// Empty when there is simply nothing built for the channel, or it has not been resolved yet.</summary>
    [NotifyPropertyChangedFor(nameof(HasResolveError), nameof(StatusChipText))]
    [ObservableProperty] private string? _resolveError;

    /// <summary>
    /// The channel is written to the field, not the property, so construction never persists a
    /// channel or starts a resolve; Apply may still adjust it for the store's channels.
    /// </summary>
    public AppItemViewModel(MainWindowViewModel main, StoreApp? store, InstalledApp? installed)
    {
        _main = main;
        Store = store;
        Installed = installed;
        Name = store?.Name ?? installed?.Name ?? "";
        _channel = installed?.Channel ?? main.DefaultChannel;
        Apply(store, installed);
    }

    public string Name { get; }
    public StoreApp? Store { get; private set; }
    public InstalledApp? Installed { get; private set; }

    public bool HasIcon => Icon is not null;
    /// <summary>
    /// Takes the first letter of up to two words, e.g. "Velro Remote Tools" gives "VR"; an empty or
    /// all-space DisplayName gives "".
    /// </summary>
    public string Initials =>
        new string(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());

    public bool IsWeb => Store?.IsWeb == true;
    public bool IsGitHub => Store?.IsGitHub == true;
    public bool IsDesktop => !IsWeb;
    public bool IsPrivate => Store?.Private == true;
    /// <summary>
    /// The launcher's own row; CanInstall is false for it, so it cannot install over itself.
    /// </summary>
    public bool IsSelf => Name.Equals(AppInfo.Name, StringComparison.OrdinalIgnoreCase);
    public bool InCatalogue => Store is not null;
    public bool HasTags => !string.IsNullOrEmpty(TagsText);

    /// <summary>The pills on the card, by where the app lives.</summary>
    public string KindLabel => IsWeb ? "web" : IsGitHub ? "github" : "desktop";
    public string KindIcon => IsWeb ? "fa-solid fa-globe" : IsGitHub ? "fa-brands fa-github" : "fa-solid fa-window-maximize";

    public string? PageUrl => Store?.PageUrl;
    public string? Homepage => Store?.Homepage;
    public string? RepoUrl => Store?.RepoUrl;
    public bool HasPageUrl => !string.IsNullOrEmpty(PageUrl);
    public bool HasHomepage => !string.IsNullOrEmpty(Homepage);
    public bool HasRepoUrl => !string.IsNullOrEmpty(RepoUrl);

    public string? WebVersion => Store?.Health?.Version;
    public string WebStatus => Store?.Health?.Status ?? "";
    public bool WebHealthy => string.Equals(WebStatus, "Healthy", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ channel

    private string _channel;
    /// <summary>
    /// A real change is stored on the installed record through Upsert and starts a new resolve;
    /// setting the same value returns early and does neither.
    /// </summary>
    public string Channel
    {
        get => _channel;
        set
        {
            if (!SetProperty(ref _channel, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsStable));
            OnPropertyChanged(nameof(IsNightly));
            if (Installed is not null)
            {
                Installed.Channel = value;
                _main.Host.Installed.Upsert(Installed);
                OnPropertyChanged(nameof(InstalledText));
            }

            // Fire and forget: a failed store fetch just leaves the choice on screen with no card under it.
            _ = ResolveAsync(CancellationToken.None);
        }
    }
    /// <summary>
    /// Setting false is ignored so two-way radio bindings only act on the button that becomes
    /// checked; unchecking the other does not flip the channel back.
    /// </summary>
    public bool IsStable { get => Channel == "Stable"; set { if (value) Channel = "Stable"; } }
    public bool IsNightly { get => Channel == "Nightly"; set { if (value) Channel = "Nightly"; } }
    /// <summary>
    /// With no store entry, or a GitHub app, both channels count as offered; otherwise the store's
    /// channel list decides.
    /// </summary>
    public bool HasStable => Store is null || IsGitHub || Store.HasChannel("stable");
    public bool HasNightly => Store is null || IsGitHub || Store.HasChannel("nightly");
    public bool HasChannelChoice => IsDesktop && HasStable && HasNightly;

    // ------------------------------------------------------------------ installed state

    public bool IsInstalled => Installed is not null;
    public string? InstalledVersion => Installed?.Version;
    public string InstalledText => Installed is null ? "" : $"v{Installed.Version} · {Installed.Channel.ToLowerInvariant()}";
    public string InstallDir => Installed?.ResolvedInstallDir(_main.Host.Paths) ?? "";
    public string InstalledAgo => Format.Ago(Installed?.UpdatedAt ?? Installed?.InstalledAt);

    public bool HasLatest => Latest is not null;
    public string? LatestVersion => Latest?.Version;
    public string LatestText => Latest is null ? "" : $"v{Latest.Version}";
    public string LatestPublishedText => Format.Ago(Latest?.PublishedAt);
    public string LatestSizeText => Format.Size(Latest?.Size);
    public string? LatestNotesUrl => Latest?.NotesUrl;
    public bool HasLatestNotes => !string.IsNullOrEmpty(LatestNotesUrl);
    public bool HasResolveError => !string.IsNullOrEmpty(ResolveError);
    /// <summary>
    /// Only an Install decision (a newer release) counts; WouldDowngrade does not show an update.
    /// </summary>
    public bool HasUpdate => Installed is not null && Latest is not null
                             && UpdatePolicy.Decide(Installed.Version, Latest.Version) == UpdateDecision.Install;
    public bool HasError => !string.IsNullOrEmpty(Error);

    public bool CanInstall => !IsBusy && IsDesktop && Latest is not null && !IsSelf;

    /// <summary>Install, update, launch or open - whatever the main column button does now.</summary>
    public bool CanPrimary => IsWeb ? HasHomepage || HasPageUrl : IsInstalled && !HasUpdate ? CanLaunch : CanInstall;
    public bool CanUpdate => CanInstall && IsInstalled && HasUpdate;
    public bool CanLaunch => !IsBusy && IsInstalled && !IsMissingOnDisk;
    public bool CanUninstall => !IsBusy && IsInstalled && !IsRunning;

    public string PrimaryActionText
    {
        get
        {
            if (IsWeb) return "Open";
            if (!IsInstalled) return "Install";
            return HasUpdate ? "Update" : "Launch";
        }
    }

    public string PrimaryActionIcon
    {
        get
        {
            if (IsWeb) return "fa-solid fa-arrow-up-right-from-square";
            if (!IsInstalled) return "fa-solid fa-download";
            return HasUpdate ? "fa-solid fa-cloud-arrow-down" : "fa-solid fa-play";
        }
    }

    /// <summary>
    /// Checked in priority order: busy phase first, then web health, then missing, running, update,
    /// installed, and finally the no-build or available case.
    /// </summary>
    public string StatusChipText
    {
        get
        {
            if (IsBusy) return PhaseText.ToUpperInvariant();
            if (IsWeb) return WebHealthy ? "ONLINE" : string.IsNullOrEmpty(WebStatus) ? "WEB" : WebStatus.ToUpperInvariant();

            if (IsMissingOnDisk) return "MISSING";
            if (IsRunning) return "RUNNING";
            if (HasUpdate) return "UPDATE";
            if (IsInstalled) return "INSTALLED";
            // NO BUILD only when the resolve finished without error and found nothing; a failed
            // resolve leaves ResolveError set and shows AVAILABLE instead.
            return Latest is null && InCatalogue && ResolveError is null ? "NO BUILD" : "AVAILABLE";
        }
    }

    /// <summary>
    /// Green for a running desktop app or a healthy web app, but never while work is in progress.
    /// </summary>
    public bool StatusIsRunning => !IsBusy && (IsRunning || (IsWeb && WebHealthy));
    public bool StatusIsAccent => IsBusy || (!IsRunning && HasUpdate);
    public bool StatusIsWarn => IsMissingOnDisk;

    /// <summary>
    /// Called after construction, after an install or uninstall, and when the engine reports a
    /// different installed version; it replaces both sources and refreshes every derived property.
    /// </summary>
    public void Apply(StoreApp? store, InstalledApp? installed)
    {
        Store = store;
        Installed = installed;
        DisplayName = store?.DisplayName ?? installed?.DisplayName ?? Name;
        Tagline = store?.Tagline ?? (store is null ? "Installed, no longer listed in the store." : "");
        Description = store?.Description ?? "";
        TagsText = store is null ? "" : string.Join(" · ", store.Tags);

        // Installing a channel we never published would leave the card with no way to update it.
        var channel = Channel;
        if (installed is not null)
        {
            channel = installed.Channel;
        }
        else if (store is not null && store.IsDesktop && !store.IsGitHub && !store.HasChannel(channel))
        {
            var alternative = channel == "Stable" ? "Nightly" : "Stable";
            if (store.HasChannel(alternative))
            {
                channel = alternative;
            }
        }
        // Writes the field directly, bypassing the setter, so Apply itself never upserts the
        // installed record or starts a resolve.
        if (!string.Equals(_channel, channel, StringComparison.Ordinal))
        {
            _channel = channel;
            OnPropertyChanged(nameof(Channel));
            OnPropertyChanged(nameof(IsStable));
            OnPropertyChanged(nameof(IsNightly));
        }

        // A record whose files are gone turns the chip to MISSING and disables Launch.
        IsMissingOnDisk = installed is not null && !_main.Host.Engine.IsInstalledFilePresent(installed);
        // These properties read Store or Installed and carry no generated notifications, so a new
        // property of that kind must be added here or the UI will show stale values.
        foreach (var property in new[]
                 {
                     nameof(IsInstalled), nameof(InstalledVersion), nameof(InstalledText), nameof(InstallDir),
                     nameof(InstalledAgo), nameof(HasUpdate), nameof(CanInstall), nameof(CanPrimary), nameof(CanUpdate),
                     nameof(CanLaunch), nameof(CanUninstall), nameof(StatusChipText), nameof(StatusIsRunning),
                     nameof(StatusIsAccent), nameof(PrimaryActionText), nameof(PrimaryActionIcon), nameof(IsWeb),
                     nameof(IsDesktop), nameof(IsGitHub), nameof(IsPrivate), nameof(InCatalogue), nameof(KindLabel),
                     nameof(KindIcon), nameof(HasStable), nameof(HasNightly), nameof(HasChannelChoice), nameof(PageUrl),
                     nameof(Homepage), nameof(RepoUrl), nameof(HasPageUrl), nameof(HasHomepage), nameof(HasRepoUrl),
                     nameof(WebVersion), nameof(WebStatus), nameof(WebHealthy), nameof(Initials), nameof(HasTags),
                 })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// HasIcon is a plain computed property, so its change is raised by hand after the generated
    /// Icon notification.
    /// </summary>
    public void SetIcon(Bitmap? icon)
    {
        Icon = icon;
        OnPropertyChanged(nameof(HasIcon));
    }

    /// <summary>
    /// Polls the engine for the installed app's process state; Launch schedules a call to this
    /// shortly after starting the app.
    /// </summary>
    public void RefreshRunning()
    {
        IsRunning = Installed is not null && _main.Host.Engine.IsRunning(Installed);
    }

    /// <summary>
    /// Unlisted and web apps have no release to resolve, so Latest is just cleared.
    /// </summary>
    public async Task ResolveAsync(CancellationToken ct)
    {
        if (Store is null || IsWeb)
        {
            Latest = null;
            return;
        }

        ResolvedRelease? result = null;
        string? error = null;
        // The channel is captured before awaiting so a later switch can be detected when the
        // result arrives.
        var channel = Channel;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // result is applied through the dispatcher below.
            result = await _main.Host.Engine.ResolveAsync(Store, channel, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled resolve leaves the previous Latest and ResolveError untouched.
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or JsonException)
        {
            // Only these exception types are turned into a ResolveError; result stays null, so the
            // card shows no release.
            error = ex.Message;
            AppLog.For("store").Warning("Could not resolve {App} on {Channel}: {Error}", Name, channel, ex.Message);
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The channel was switched meanwhile: the resolve that the switch started fills the card.
            if (channel != Channel)
            {
                return;
            }
            Latest = result;
            ResolveError = error;
            // PrimaryActionIcon depends on HasUpdate but is not in Latest's notification list, so
            // it is raised here.
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PrimaryActionIcon));
            // Update and no-build state may have changed, so the owner re-tallies its groups.
            _main.RecountGroups();
        });
    }

    // ------------------------------------------------------------------ commands

    [RelayCommand]
    private async Task PrimaryAsync()
    {
        // Follows the same branching as PrimaryActionText, so the button does what its label says.
        if (IsWeb)
        {
            OpenHomepage();
        }
        else if (!IsInstalled || HasUpdate)
        {
            await InstallAsync();
        }
        else
        {
            Launch();
        }
    }

    [RelayCommand]
    public Task InstallAsync() => InstallLatestAsync(allowDowngrade: false);

    /// <summary>Installs the resolved release; an older build replaces the installed one only when <paramref name="allowDowngrade"/> is set.</summary>
    public async Task InstallLatestAsync(bool allowDowngrade)
    {
        // IsBusy here stops a second install from starting while one runs or an uninstall is in
        // progress.
        if (Store is null || Latest is null || IsBusy)
        {
            return;
        }
        if (Installed is not null)
        {
            var before = Installed.Version;
            // The engine check can change Installed.Version (the before/after comparison shows
            // it), and the card is refreshed when it does.
            var decision = _main.Host.Engine.CheckInstall(Installed, Latest);
            if (!string.Equals(before, Installed.Version, StringComparison.Ordinal))
            {
                Apply(Store, Installed);
            }
            // UpToDate, or WouldDowngrade when allowDowngrade is false, stops here. The status
            // names the version on disk, not Latest.
            if (decision is UpdateDecision.UpToDate
                || decision == UpdateDecision.WouldDowngrade && !allowDowngrade)
            {
                if (decision == UpdateDecision.WouldDowngrade)
                {
                    AppLog.For("install").Warning(
                        "Not installing {App} {Latest} over {Installed} on disk: that would be a downgrade",
                        Name, Latest.Version, Installed.Version);
                }
                // The message uses Installed.Version because the on-disk version is what stays in
                // place.
                _main.SetStatus($"{DisplayName} {Installed.Version} is already installed");
                _main.RecountGroups();
                return;
            }
        }

        // A fresh token source per install; Cancel reaches it through _work.
        _work = new CancellationTokenSource();
        IsBusy = true;
        Error = null;
        Progress = 0;
        var updating = IsInstalled;
        PhaseText = updating ? "Updating" : "Installing";
        // Progress<T> posts callbacks to the context captured at creation, so these property
        // writes land on the UI thread when the install starts from a UI command.
        var progress = new Progress<InstallProgress>(p =>
        {
            Progress = p.Fraction;
            PhaseText = p.Phase switch
            {
                InstallPhase.Downloading => "Downloading",
                InstallPhase.Verifying => "Verifying",
                InstallPhase.Extracting => "Extracting",
                InstallPhase.Registering => "Registering",
                InstallPhase.Done => "Done",
                _ => "Resolving",
            };
            ProgressText = p.Detail ?? "";
        });

        try
        {
            // Updating under a running copy is what the user expects ("update then relaunch"),
            // but ask before swapping the folder out from under something they are using.
            if (updating && Installed is not null && _main.Host.Engine.IsRunning(Installed)
                && !await _main.ConfirmAsync(
                    $"Update {DisplayName}",
                    $"{DisplayName} is running. The new build is put in place now and used the next time it starts; the running copy keeps working. Continue?"))
            {
                // Declining still runs the finally block, so busy state and the token source are
                // reset.
                return;
            }

            // Uses the Latest and Channel in effect now; the returned record then replaces
            // Installed through Apply.
            var installed = await _main.Host.Engine.InstallAsync(Store, Latest, Channel, progress, _work.Token);
            Apply(Store, installed);
            _main.SetStatus($"{DisplayName} {installed.Version} {(updating ? "updated" : "installed")}");
        }
        catch (OperationCanceledException)
        {
            _main.SetStatus($"{DisplayName}: cancelled");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException)
        {
            Error = ex.Message;
            AppLog.For("install").Error(ex, "Installing {App} failed", Name);
            _main.SetStatus($"{DisplayName}: {ex.Message}");
        }
        finally
        {
            // Runs on success, cancellation, handled failure and early return alike, so the card
            // never stays busy after this method ends.
            IsBusy = false;
            ProgressText = "";
            PhaseText = "";
            _work.Dispose();
            _work = null;
            _main.RecountGroups();
        }
    }

    /// <summary>
    /// Uninstalls after a confirmation, and deletes the app's data folders too when the user says so.
    /// Refused while the app runs.
    /// </summary>
    [RelayCommand]
    public async Task UninstallAsync()
    {
        // Short-circuiting means the dialog only appears for an installed, idle app.
        if (Installed is null || IsBusy
            || !await _main.ConfirmAsync($"Uninstall {DisplayName}", $"Remove {DisplayName} {Installed.Version} from {InstallDir}?"))
        {
            return;
        }

        // The second question is only asked when there is data to delete.
        var dataFolders = _main.Host.Engine.DataFolders(Installed).Where(Directory.Exists).ToList();
        var deleteData = dataFolders.Count > 0 && await _main.ConfirmAsync(
            $"Delete data of {DisplayName}",
            $"Also delete the settings and data {DisplayName} keeps in:\n{string.Join("\n", dataFolders)}");

        IsBusy = true;
        Error = null;
        PhaseText = "Uninstalling";
        try
        {
            await _main.Host.Engine.UninstallAsync(Installed, deleteData, CancellationToken.None);
            _main.SetStatus($"{DisplayName} uninstalled");
            // A listed app stays on screen as available; an unlisted one has nothing left to show
            // and is removed from the list.
            if (InCatalogue)
            {
                Apply(Store, null);
            }
            else
            {
                _main.RemoveItem(this);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            AppLog.For("install").Error(ex, "Uninstalling {App} failed", Name);
            _main.SetStatus($"{DisplayName}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
            PhaseText = "";
            _main.RecountGroups();
        }
    }

    [RelayCommand]
    private void Cancel() => _work?.Cancel();

    [RelayCommand]
    private void SetStable() => Channel = "Stable";

    [RelayCommand]
    private void SetNightly() => Channel = "Nightly";

    [RelayCommand]
    public void Launch()
    {
        if (Installed is null)
        {
            return;
        }
        try
        {
            _main.Host.Engine.Launch(Installed);
            _main.SetStatus($"{DisplayName} started");
            // Launch does not set IsRunning itself; the state is read again on the UI thread after
            // 1.5 seconds so the process has time to appear.
            _ = Task.Delay(1500).ContinueWith(_ => Dispatcher.UIThread.Post(RefreshRunning));
        }
        catch (Exception ex) when (ex is FileNotFoundException or Win32Exception or InvalidOperationException)
        {
            Error = ex.Message;
            // Only a missing file marks the app as missing; other launch failures clear the flag.
            IsMissingOnDisk = ex is FileNotFoundException;
            AppLog.For("launch").Warning(ex, "Launching {App} failed", Name);
        }
    }

    [RelayCommand] private void OpenPage() => OpenUrl(PageUrl);
    /// <summary>
    /// Falls back to the store page when there is no homepage, matching the web CanPrimary check.
    /// </summary>
    [RelayCommand] private void OpenHomepage() => OpenUrl(Homepage ?? PageUrl);
    [RelayCommand] private void OpenRepo() => OpenUrl(RepoUrl);
    [RelayCommand] private void OpenNotes() => OpenUrl(LatestNotesUrl ?? PageUrl);

    [RelayCommand]
    private void OpenFolder()
    {
        // InstallDir is empty when nothing is installed, so the existence check also covers that
        // case.
        if (Directory.Exists(InstallDir))
        {
            Process.Start(new ProcessStartInfo(InstallDir) { UseShellExecute = true });
        }
    }

    private static void OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        // Shell execution hands the URL to the system's default handler instead of running it as a
        // program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
