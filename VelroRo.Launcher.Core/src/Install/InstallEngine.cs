using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using VelroRo.AutoUpdate;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Core.Store;
using Serilog;

namespace VelroRo.Launcher.Core.Install;

/// <summary>
/// Installs, updates, repairs and uninstalls. One place for folders, shortcuts, Add/Remove
/// Programs and data cleanup so there is a single near-clean removal and nothing is orphaned.
///
/// Installing does not reinvent anything: the bytes come from the catalog - or from GitHub
/// Releases - and are verified against the SHA-256 the catalog recorded when it was
/// published.
///
/// In a sandboxed run it stays out of Windows altogether - no registry, no shortcuts.
/// </summary>
public sealed class InstallEngine
{
    private readonly LauncherPaths _paths;
    private readonly InstalledAppsStore _installed;
    private readonly StoreClient _store;
    private readonly Func<LauncherSettings> _settings;
    private readonly HttpClient _publicHttp;   // GitHub source and file:// assets - never the store's auth
    private readonly ILogger _log;

    public InstallEngine(LauncherPaths paths, InstalledAppsStore installed, StoreClient store,
                         Func<LauncherSettings> settings, string userAgent, ILogger log)
    {
        _paths = paths;
        _installed = installed;
        _store = store;
        _settings = settings;
        _log = log;

        _publicHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _publicHttp.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>The RID we run on, e.g. win-x64.</summary>
    public static string CurrentRid
    {
        get
        {
            string rid = RuntimeInformation.RuntimeIdentifier;
            // A RID without a '-' or containing "any" is treated as portable. The fallback builds
            // one from OS and process architecture, e.g. "win" + X64 gives "win-x64".
            if (!string.IsNullOrEmpty(rid) && rid.Contains('-') && !rid.Contains("any", StringComparison.OrdinalIgnoreCase))
            {
                return rid;
            }

            string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
            return $"{os}-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}";
        }
    }

    public string InstallRoot => _paths.Resolve(_settings().InstallRoot, _paths.DefaultInstallRoot);

    /// <summary>
    /// The launcher's own executable, used for the uninstall command.
    /// </summary>
    public static string LauncherExecutable => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "VelroRoLauncher.exe");

    public string InstallDirFor(string appName) => Path.Combine(InstallRoot, appName);

    // ---------------------------------------------------------------------
    // Resolving what to install
    // ---------------------------------------------------------------------

    /// <summary>
    /// What should be downloaded for this app on this channel. For a store app that is the
    /// matching release from its catalog; for a GitHub-Releases app it is read straight from
    /// GitHub, the existing AutoUpdate way.
    /// </summary>
    public async Task<ResolvedRelease?> ResolveAsync(StoreApp app, string channel, CancellationToken ct)
    {
        if (app.IsWeb)
        {
            return null;
        }

        if (app.IsGitHub)
        {
            return await ResolveGitHubAsync(app, channel, ct);
        }

        StoreRelease? release = app.Latest(channel);
        StoreAsset? asset = release?.AssetFor(CurrentRid);
        // No release on this channel, or none built for this RID: there is nothing to install.
        if (release == null || asset == null)
        {
            return null;
        }

        // An absolute download ref decides the scheme; otherwise the ref (or the file name)
        // is taken relative to a local catalog folder.
        Uri? download = null;
        if (!string.IsNullOrEmpty(asset.Url) && Uri.TryCreate(asset.Url, UriKind.Absolute, out Uri? parsed))
        {
            download = parsed;
        }
        else if (_store.LocalRoot is { } local)
        {
            download = new Uri(Path.GetFullPath(Path.Combine(local, asset.Url ?? asset.File)));
        }

        // Reached when the ref is not absolute and the catalog has no local folder, so there is
        // nowhere to resolve it against.
        if (download == null)
        {
            return null;
        }

        return new ResolvedRelease(release.Version, download, asset.File, asset.Sha256, asset.Size,
                                   asset.Executable, release.NotesUrl, release.PublishedAt, "store");
    }

    private async Task<ResolvedRelease?> ResolveGitHubAsync(StoreApp app, string channel, CancellationToken ct)
    {
        string? repo = app.ResolveGitHubRepo();
        // The repo must be "owner/name". Only the first two segments are used, so "a/b/c" resolves
        // to owner "a" and name "b".
        if (repo == null || !repo.Contains('/'))
        {
            return null;
        }

        string[] parts = repo.Split('/');
        var source = new GitHubReleasesSource(parts[0], parts[1]);
        // Any channel other than "Nightly", in any case, maps to Stable.
        UpdateChannel c = channel.Equals("Nightly", StringComparison.OrdinalIgnoreCase)
            ? UpdateChannel.Nightly : UpdateChannel.Stable;

        UpdateFetchResult? result = await source.FetchAsync(c, _publicHttp, ct);
        if (result == null)
        {
            return null;
        }

        UpdateManifest manifest = result.Manifest;
        // The first asset whose RID matches ours, ignoring case, is taken.
        UpdateAsset? asset = manifest.Assets.FirstOrDefault(a => a.Rid.Equals(CurrentRid, StringComparison.OrdinalIgnoreCase));
        if (asset == null)
        {
            return null;
        }

        Uri url = source.ResolveAssetUrl(manifest, asset);
        return new ResolvedRelease(manifest.Version, url, asset.File, asset.Sha256, asset.Size,
                                   asset.Executable, manifest.NotesUrl, manifest.PublishedAt, "github");
    }

    // ---------------------------------------------------------------------
    // Installing
    // ---------------------------------------------------------------------

    /// <summary>
    /// Downloads, verifies and installs. Throws on anything that is not the file the catalog
    /// signed off - a failed check never leaves a half-installed app behind.
    /// </summary>
    public async Task<InstalledApp> InstallAsync(StoreApp app, ResolvedRelease release, string channel,
                                                 IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // This check comes before any folder is created or file downloaded, so a hashless release
        // leaves nothing on disk.
        if (string.IsNullOrEmpty(release.Sha256))
        {
            // No hash, no install.
            throw new InvalidOperationException("The release carries no SHA-256; refusing to install an unverified build.");
        }

        string installDir = _installed.Find(app.Name)?.ResolvedInstallDir(_paths) ?? InstallDirFor(app.Name);
        _log.Information("Installing {App} {Version} ({Source}) into {Dir}", app.Name, release.Version, release.Source, installDir);

        // Each version gets its own folder, so archives of different versions never overwrite each
        // other, and pruning can keep just one.
        string downloadDir = Path.Combine(_paths.DownloadsDirectory, app.Name, release.Version);
        Directory.CreateDirectory(downloadDir);
        string zipPath = Path.Combine(downloadDir, release.FileName);

        // A previous attempt may have left a verified file behind; trust the hash, not the path.
        bool needsDownload = !File.Exists(zipPath) || !await HashMatchesAsync(zipPath, release.Sha256, ct);
        if (needsDownload)
        {
            progress?.Report(new InstallProgress(InstallPhase.Downloading, 0, Format.Size(release.Size)));
            await DownloadAsync(release, zipPath, progress, ct);
        }

        progress?.Report(new InstallProgress(InstallPhase.Verifying, 1, null));
        if (!await HashMatchesAsync(zipPath, release.Sha256, ct))
        {
            // Deleting the file means a retry cannot pick up the bad bytes and always starts with
            // a fresh download.
            File.Delete(zipPath);   // a corrupt file is worse than no file
            throw new InvalidOperationException("The downloaded file failed the SHA-256 check; it was deleted.");
        }

        progress?.Report(new InstallProgress(InstallPhase.Extracting, 0, null));
        Directory.CreateDirectory(installDir);

        // A previous update may have left these behind while the exe was running; it is not any more.
        CleanUpOldFiles(installDir);

        string exe = Extract(zipPath, installDir, release.Executable, progress);

        progress?.Report(new InstallProgress(InstallPhase.Registering, 1, null));
        // InstalledAt is set only for a new record. A reinstall or update keeps the original time.
        InstalledApp existing = _installed.Find(app.Name) ?? new InstalledApp
        {
            Name = app.Name,
            InstalledAt = DateTimeOffset.Now,
        };

        string? previous = existing.Version;
        existing.DisplayName = app.DisplayName;
        existing.Version = release.Version;
        existing.Channel = channel;
        existing.InstallDir = installDir;
        existing.Executable = exe;
        existing.Source = release.Source;
        // UpdatedAt is stamped only when a version was recorded before, so a first install leaves
        // it unset.
        if (!string.IsNullOrEmpty(previous))
        {
            existing.UpdatedAt = DateTimeOffset.Now;
        }

        // Integrate logs and carries on after IO, access and COM failures, so a shortcut or
        // registry problem never stops the record from being saved on the next line.
        Integrate(existing);
        _installed.Upsert(existing);

        // Pruning runs only after a successful install. The archive of the version just installed
        // stays, so a later repair can reuse it without downloading.
        PruneDownloads(app.Name, release.Version);
        progress?.Report(new InstallProgress(InstallPhase.Done, 1, null));
        _log.Information("{App} {Version} installed ({Exe})", app.Name, release.Version, existing.ExecutablePath(_paths));
        return existing;
    }

    private async Task DownloadAsync(ResolvedRelease release, string zipPath, IProgress<InstallProgress>? progress,
                                     CancellationToken ct)
    {
        // The store client, which sends the token, is used only for a file on the remote store's
        // own host. A local-folder catalog, GitHub releases and other hosts go through _publicHttp.
        HttpClient client = release.Source == "store" && !_store.IsLocalFolder && _store.IsStoreHost(release.DownloadUrl)
            ? _store.Http : _publicHttp;
        if (release.DownloadUrl.IsFile)
        {
            // Local sources are copied whole and report no download progress.
            File.Copy(release.DownloadUrl.LocalPath, zipPath, overwrite: true);
            return;
        }

        using HttpResponseMessage response = await client.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // If neither the header nor the release gives a positive size, the download still runs but
        // reports no progress.
        long? total = response.Content.Headers.ContentLength ?? release.Size;
        await using Stream source = await response.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

        var buffer = new byte[64 * 1024];
        long read = 0;
        double lastReport = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;

            if (total is > 0)
            {
                // Capped at 0.99 so the bar never reads complete before verification. A new report
                // goes out only after at least another 1%, so a 200 MB file yields about 99
                // reports.
                double fraction = Math.Min(0.99, (double)read / total.Value);
                if (fraction - lastReport >= 0.01)
                {
                    lastReport = fraction;
                    progress?.Report(new InstallProgress(InstallPhase.Downloading, fraction,
                        $"{Format.Size(read)} / {Format.Size(total)}"));
                }
            }
        }
    }

    /// <summary>
    /// Unpacks the archive into the install folder and returns the executable, relative to it
    /// and with the platform's directory separators.
    /// Entries that would escape the folder are refused outright.
    /// </summary>
    private static string Extract(string zipPath, string installDir, string? preferredExecutable, IProgress<InstallProgress>? progress)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        // The trailing separator stops a sibling folder from passing the prefix check. With root
        // "C:\Apps\Foo\", a target under "C:\Apps\FooBar" does not match, though it would against
        // "C:\Apps\Foo".
        string root = Path.GetFullPath(installDir + Path.DirectorySeparatorChar);

        // Entries with an empty Name are directory entries. Folders are created from file targets
        // instead, so skipping them loses nothing.
        List<ZipArchiveEntry> entries = archive.Entries.Where(e => e.Name.Length > 0).ToList();
        string? firstExe = null;

        for (int i = 0; i < entries.Count; i++)
        {
            ZipArchiveEntry entry = entries[i];
            // Path.GetFullPath collapses ".." segments, so an entry such as "../evil.exe" resolves
            // to a path outside root and fails the prefix check below.
            string target = Path.GetFullPath(Path.Combine(installDir, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The archive tries to write outside the install folder: {entry.FullName}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            MoveAsideIfLocked(target);
            entry.ExtractToFile(target, overwrite: true);

            if (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The first .exe seen is kept unless an entry matching preferredExecutable turns
                // up later. Once the preferred one is chosen, later executables no longer replace
                // it.
                if (firstExe == null || entry.Name.Equals(preferredExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    firstExe = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                }
            }

            // Extraction progress counts entries, not bytes: with 4 entries it reports 0.25, 0.5,
            // 0.75 and 1.
            progress?.Report(new InstallProgress(InstallPhase.Extracting, (i + 1.0) / entries.Count, entry.Name));
        }

        return firstExe ?? throw new InvalidOperationException("The archive contains no executable.");
    }

    /// <summary>
    /// Windows cannot delete - and so cannot overwrite - a file something is running. The app's
    /// exe can be running while a newer one is being dropped in: rename it aside out of the way
    /// so the extract goes through. The .old is swept up on the next install.
    /// </summary>
    private static void MoveAsideIfLocked(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // overwrite lets the rename succeed even if an earlier .old with the same name is
            // still on disk.
            File.Move(path, path + ".old", overwrite: true);
        }
        catch (UnauthorizedAccessException)
        {
            File.Move(path, path + ".old", overwrite: true);
        }
    }

    /// <summary>
    /// Removes .old files left by earlier updates - in the app folder itself and every folder
    /// below it. Files still locked by a running process are retried on the next install.
    /// </summary>
    private static void CleanUpOldFiles(string installDir)
    {
        // Only files ending in ".old" are matched, at every depth. Deletion failures are ignored
        // so that a still-locked file cannot stop the install.
        foreach (string old in Directory.EnumerateFiles(installDir, "*.old", SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(old);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void PruneDownloads(string appName, string keepVersion)
    {
        string root = Path.Combine(_paths.DownloadsDirectory, appName);
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (string dir in Directory.GetDirectories(root))
        {
            // Every version folder except keepVersion is removed. Folders that cannot be deleted
            // are left for a later prune.
            if (!Path.GetFileName(dir).Equals(keepVersion, StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(dir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    // ---------------------------------------------------------------------
    // Shortcuts, registry, uninstall
    // ---------------------------------------------------------------------

    /// <summary>
    /// Start menu, desktop and Add/Remove Programs - what honours the settings and what a
    /// sandboxed run must not touch.
    /// </summary>
    public void Integrate(InstalledApp app)
    {
        if (_paths.Sandboxed || !OperatingSystem.IsWindows())
        {
            _log.Debug("Sandboxed run: skipping shortcuts and registry for {App}", app.Name);
            return;
        }

        LauncherSettings settings = _settings();
        string exe = app.ExecutablePath(_paths);

        try
        {
            if (settings.CreateStartMenuShortcuts)
            {
                WindowsIntegration.CreateShortcut(WindowsIntegration.StartMenuShortcutPath(app.DisplayName), exe, app.DisplayName);
            }

            if (settings.CreateDesktopShortcuts)
            {
                WindowsIntegration.CreateShortcut(WindowsIntegration.DesktopShortcutPath(app.DisplayName), exe, app.DisplayName);
            }

            if (settings.RegisterInAppsAndFeatures)
            {
                // The size is measured after extraction, and FolderSize reports 0 if the folder
                // cannot be read.
                WindowsIntegration.RegisterUninstall(app.Name, app.DisplayName, app.Version,
                    app.ResolvedInstallDir(_paths), exe, LauncherExecutable, FolderSize(app.ResolvedInstallDir(_paths)));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException)
        {
            _log.Warning(e, "Could not fully register {App} with Windows", app.Name);
        }
    }

    private static long FolderSize(string dir)
    {
        try
        {
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// One place removes the folder - so a store app's uninstall leaves nothing behind, and a
    /// running copy is refused rather than being deleted out from under itself.
    /// </summary>
    public Task UninstallAsync(InstalledApp app, bool deleteData, CancellationToken ct)
    {
        // ct is only checked before the work starts. Once the delegate runs, the removal goes on
        // to the end.
        return Task.Run(() =>
        {
            if (IsRunning(app))
            {
                throw new InvalidOperationException($"{app.DisplayName} is running; close it first.");
            }

            _log.Information("Uninstalling {App} {Version} (delete data: {DeleteData})", app.Name, app.Version, deleteData);

            if (!_paths.Sandboxed && OperatingSystem.IsWindows())
            {
                try
                {
                    WindowsIntegration.DeleteShortcut(WindowsIntegration.StartMenuShortcutPath(app.DisplayName));
                    WindowsIntegration.DeleteShortcut(WindowsIntegration.DesktopShortcutPath(app.DisplayName));
                    WindowsIntegration.UnregisterUninstall(app.Name);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    _log.Warning(e, "Could not remove every Windows entry of {App}", app.Name);
                }
            }

            string folder = app.ResolvedInstallDir(_paths);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }

            if (deleteData)
            {
                foreach (string dataDir in DataFolders(app))
                {
                    if (Directory.Exists(dataDir))
                    {
                        try { Directory.Delete(dataDir, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log.Warning(e, "Could not delete {Dir}", dataDir); }
                    }
                }
            }

            string downloads = Path.Combine(_paths.DownloadsDirectory, app.Name);
            if (Directory.Exists(downloads))
            {
                Directory.Delete(downloads, recursive: true);
            }

            // The record is removed last. An exception from the running check or a folder deletion
            // above leaves the app still listed.
            _installed.Remove(app.Name);
        }, ct);
    }

    /// <summary>
    /// Where an app may keep settings and logs outside its own folder: a folder named after
    /// the app in the local and the roaming application data. None in a sandboxed run.
    /// </summary>
    public IReadOnlyList<string> DataFolders(InstalledApp app)
    {
        // Returning nothing here means deleteData removes nothing outside the install folder in a
        // sandboxed run.
        if (_paths.Sandboxed)
        {
            return Array.Empty<string>();
        }

        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app.Name),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app.Name),
        };
    }

    // ---------------------------------------------------------------------
    // Running, reading versions
    // ---------------------------------------------------------------------

    /// <summary>True if a process of this app is running, whether we started it or it was opened.</summary>
    public bool IsRunning(InstalledApp app)
    {
        string exe = app.ExecutablePath(_paths);
        string name = Path.GetFileNameWithoutExtension(exe);

        foreach (Process process in Process.GetProcessesByName(name))
        {
            using Process _ = process;
            try
            {
                // Comparing the full module path keeps a same-named process running from another
                // folder from counting as this app.
                if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Already exited, or not ours to look at - it still counts as running for a guard.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Launches the installed app the way double-clicking it would. The working directory is
    /// made explicit: a child started otherwise would pick up the launcher's own.
    /// </summary>
    public Process? Launch(InstalledApp app)
    {
        string exe = app.ExecutablePath(_paths);
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException($"{app.DisplayName} is not where it was installed.", exe);
        }

        _log.Information("Launching {App}: {Exe}", app.Name, exe);
        return Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// What the installed file itself says it is - not what the store recorded when it
    /// installed it. A self-updating app can move on without telling the launcher, and the
    /// card must not keep offering to "update" one that is already there; nor claim a version
    /// it never was.
    /// </summary>
    public string? ReadInstalledVersion(InstalledApp app)
    {
        string exe = app.ExecutablePath(_paths);
        if (!File.Exists(exe))
        {
            return null;
        }

        try
        {
            string? version = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            // InformationalVersion carries SourceRevisionId after a "+" - not part of the version.
            int plus = version.IndexOf('+');
            // "1.4.0+a1b2c3" becomes "1.4.0". A '+' at index 0 leaves the string whole, since the
            // prefix would be empty.
            return plus > 0 ? version[..plus] : version;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True if the app's executable is still there to launch.</summary>
    public bool IsInstalledFilePresent(InstalledApp app) => File.Exists(app.ExecutablePath(_paths));

    /// <summary>
    /// Brings the recorded version in line with what is actually on disk. Returns true if it
    /// had drifted; the change is persisted here. Never mistakes a file that is not there
    /// for "no version".
    /// </summary>
    public bool SyncInstalledVersion(InstalledApp app)
    {
        string? actual = ReadInstalledVersion(app);
        // A null result means the file is missing, unreadable or unversioned. The recorded version
        // is then left untouched rather than cleared.
        if (actual == null || string.Equals(actual, app.Version, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        _log.Information("{App} is {Actual} on disk (recorded {Recorded}); it updated itself", app.Name, actual, app.Version);
        app.Version = actual;
        app.UpdatedAt = DateTimeOffset.Now;
        _installed.Upsert(app);
        return true;
    }

    /// <summary>
    /// The single decision every install/update entry point defers to: syncs the recorded
    /// version against disk first, then decides. So nothing can install what is already
    /// there.
    /// </summary>
    public UpdateDecision CheckInstall(InstalledApp? app, ResolvedRelease release)
    {
        if (app == null || !IsInstalledFilePresent(app))
        {
            // A missing executable means Install whatever version is recorded, so a deleted app
            // can be reinstalled over its stale record.
            return UpdateDecision.Install;
        }

        // Sync runs first so that a self-updated app compares by its on-disk version, not the one
        // recorded at install time.
        SyncInstalledVersion(app);
        return UpdatePolicy.Decide(app.Version, release.Version);
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedSha256, CancellationToken ct)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // Convert.ToHexString yields uppercase, so the comparison ignores case. Surrounding
        // whitespace in the recorded hash is trimmed.
        return string.Equals(Convert.ToHexString(hash), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Small pure display helpers - shared with the UI.
/// </summary>
public static class Format
{
    /// <summary>
    /// 1536 gives "1.5 KB". 5,242,880 gives "5 MB". 3,221,225,472 gives "3 GB".
    /// </summary>
    public static string Size(long? bytes) => bytes switch
    {
        null => "",
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        _ => $"{bytes / 1024.0 / 1024 / 1024:0.##} GB",
    };

    public static string Ago(DateTimeOffset? when)
    {
        if (when == null)
        {
            return "";
        }

        // Subtracting DateTimeOffsets compares instants, so the offset of when does not skew the
        // result. 90 minutes shows as "1 h ago".
        TimeSpan span = DateTimeOffset.UtcNow - when.Value;
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }

        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes} min ago";
        }

        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours} h ago";
        }

        if (span.TotalDays < 30)
        {
            return $"{(int)span.TotalDays} d ago";
        }

        // From 30 days on, the date is shown in when's own offset.
        return when.Value.ToString("yyyy-MM-dd");
    }
}

/// <summary>
/// The whole update policy in one place: what should happen when something is asked to
/// install over what is already there. It is decided here - not by the UI - so it is the
/// same however the install was triggered.
/// </summary>
public static class UpdatePolicy
{
    public static UpdateDecision Decide(string? installedVersion, string candidateVersion)
    {
        // Nothing recorded: a fresh install.
        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return UpdateDecision.Install;
        }

        // Both versions must parse for an ordered comparison. If either fails, the string fallback
        // below applies.
        if (SemVersion.TryParse(installedVersion, out SemVersion installed) &&
            SemVersion.TryParse(candidateVersion, out SemVersion candidate))
        {
            int order = candidate.CompareTo(installed);
            if (order > 0)
            {
                return UpdateDecision.Install;      // newer - an upgrade
            }

            // An older candidate is reported as a downgrade, not installed silently.
            return order == 0 ? UpdateDecision.UpToDate : UpdateDecision.WouldDowngrade;
        }

        // Not comparable (nightly stamps, short prereleases) - only an exact match is up to date.
        return string.Equals(installedVersion, candidateVersion, StringComparison.OrdinalIgnoreCase)
            ? UpdateDecision.UpToDate
            : UpdateDecision.Install;
    }
}
