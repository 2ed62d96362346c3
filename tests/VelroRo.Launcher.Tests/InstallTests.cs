/*
 * Exercises the core install flow on disk. Each test builds a TestStore temp folder, publishes
 * apps.json and zips into it, opens a LauncherHost over it and drives the host's store and engine.
 * It then checks the unpacked files, the installed-apps record and the exceptions thrown. Records
 * are re-read through a fresh InstalledAppsStore, so the checks see what was saved rather than
 * what is held in memory. Loopback servers stand in for an HTTP store or the GitHub API. The two
 * GitHub tests set the same process-wide variable, and xUnit runs one class's tests one after
 * another, so both stay in this class.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;
using VelroRo.Launcher.ViewModels;
using Xunit;

namespace VelroRo.Launcher.Tests;

/// <summary>The core library's jobs, through InstallEngine, StoreClient and the stores as LauncherHost joins them.</summary>
public class InstallTests
{
    /// <summary>A GitHub release whose latest.json and app.zip are on <paramref name="url"/>, under <paramref name="tag"/>.</summary>
    private static string GitHubRelease(string url, string tag, bool prerelease, string day) =>
        $$"""{"prerelease":{{(prerelease ? "true" : "false")}},"published_at":"2026-01-{{day}}T00:00:00Z","assets":[{"name":"latest.json","browser_download_url":"{{url}}/{{tag}}/latest.json"},{"name":"app.zip","browser_download_url":"{{url}}/{{tag}}/app.zip"}]}""";

    /// <summary>
    /// A latest.json manifest naming app.zip and hello.exe for this machine's RID; its hash only
    /// matters for a release that is actually installed.
    /// </summary>
    private static string Manifest(string version, string? sha = null) =>
        $$"""{"version":"{{version}}","assets":[{"rid":"{{InstallEngine.CurrentRid}}","file":"app.zip","sha256":"{{sha}}","executable":"hello.exe"}]}""";

    /// <summary>
    /// Installs "hello" as a user would: look it up in the store, resolve its Stable channel and
    /// install the result; the ! marks assume both are found.
    /// </summary>
    private static async Task<InstalledApp> InstallHelloAsync(LauncherHost host)
    {
        StoreApp app = (await host.Store.GetAppAsync("hello", default))!;
        ResolvedRelease release = (await host.Engine.ResolveAsync(app, "Stable", default))!;
        return await host.Engine.InstallAsync(app, release, "Stable", null, default);
    }

    [Fact]
    public async Task Install_from_a_folder_store_unpacks_and_records_the_app()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();

        InstalledApp installed = await InstallHelloAsync(host);

        Assert.True(File.Exists(Path.Combine(host.Engine.InstallDirFor("hello"), "hello.exe")));
        InstalledApp recorded = new InstalledAppsStore(host.Paths).Find("hello")!;
        Assert.Equal(("1.0.0", "hello.exe"), (recorded.Version, recorded.Executable));
        Assert.Equal(installed.ExecutablePath(host.Paths), recorded.ExecutablePath(host.Paths));

        // A record file locked at the first read is read again before anything is saved over it.
        var later = new InstalledAppsStore(host.Paths);
        // Holding the record open with FileShare.None makes the new store's first read fail, and
        // that failure is expected to read as an empty list rather than throw.
        using (File.Open(host.Paths.InstalledFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Empty(later.Load());
        }
        // Upsert must read the now-free file again; saving over it from the failed, empty read
        // would drop "hello", so both names are expected in stored order.
        later.Upsert(new InstalledApp { Name = "other" });
        Assert.Equal(["hello", "other"], new InstalledAppsStore(host.Paths).Load().Select(a => a.Name));
    }

    [Fact]
    public async Task A_release_without_a_hash_or_failing_its_hash_is_refused()
    {
        using var store = new TestStore();
        // The zip's real hash is discarded, so the releases below carry no hash or one that does
        // not match.
        store.Zip("hello-1.0.0.zip", "hello.exe");
        using LauncherHost host = store.Host();

        // With no hash the install stops before downloading, so no downloads folder exists for the
        // app.
        store.Publish(TestStore.Release("1.0.0", null, 1));
        var noHash = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallHelloAsync(host));
        Assert.Contains("no SHA-256", noHash.Message);
        Assert.False(Directory.Exists(Path.Combine(host.Paths.DownloadsDirectory, "hello")));

        // With a mismatched hash, the downloaded zip must not be left behind and no record may be
        // written.
        store.Publish(TestStore.Release("1.0.0", new string('0', 64), 1));
        var badHash = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallHelloAsync(host));
        Assert.Contains("failed the SHA-256", badHash.Message);
        Assert.False(File.Exists(Path.Combine(host.Paths.DownloadsDirectory, "hello", "1.0.0", "hello-1.0.0.zip")));
        Assert.Null(host.Installed.Find("hello"));
    }

    /// <summary>
    /// One entry climbs out of the install folder with "..", the other is no executable; each
    /// refusal is matched on a fragment of its message.
    /// </summary>
    [Theory]
    [InlineData("../evil.exe", "outside the install folder")]
    [InlineData("readme.txt", "no executable")]
    public async Task An_archive_escaping_its_folder_or_without_an_exe_is_refused(string entry, string message)
    {
        using var store = new TestStore();
        // The release carries the zip's real hash, so the refusal must come from the archive's
        // content and not from the hash check.
        store.Publish(TestStore.Release("1.0.0", store.Zip("hello-1.0.0.zip", entry), 1));
        using LauncherHost host = store.Host();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallHelloAsync(host));

        Assert.Contains(message, refused.Message);
        Assert.False(File.Exists(Path.Combine(host.Engine.InstallRoot, "evil.exe")));
        Assert.Null(host.Installed.Find("hello"));
    }

    [Fact]
    public async Task Uninstall_removes_folder_downloads_and_record()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();
        InstalledApp installed = await InstallHelloAsync(host);

        await host.Engine.UninstallAsync(installed, deleteData: true, default);

        Assert.False(Directory.Exists(host.Engine.InstallDirFor("hello")));
        Assert.False(Directory.Exists(Path.Combine(host.Paths.DownloadsDirectory, "hello")));
        Assert.Null(new InstalledAppsStore(host.Paths).Find("hello"));
    }

    [Fact]
    public async Task An_installed_app_is_offered_a_newer_release_never_an_older_and_takes_over_its_version_on_disk()
    {
        using var store = new TestStore();
        store.PublishHello();
        using LauncherHost host = store.Host();
        InstalledApp installed = await InstallHelloAsync(host);

        // Replaces apps.json with just these releases (all stable, since none has a '-'), resolves
        // Stable and compares the result with the one install; hash "x" suffices because nothing
        // is downloaded.
        async Task<UpdateDecision> DecideAsync(params StoreRelease[] releases)
        {
            StoreApp app = store.Publish(releases);
            return host.Engine.CheckInstall(installed, (await host.Engine.ResolveAsync(app, "Stable", default))!);
        }

        Assert.Equal(UpdateDecision.UpToDate, await DecideAsync(TestStore.Release("1.0.0", "x", 1)));
        Assert.Equal(UpdateDecision.Install, await DecideAsync(TestStore.Release("1.1.0", "x", 2)));
        // Both releases are stable. Expecting WouldDowngrade means the resolver took 0.9.0,
        // published on day 3 after 1.1.0, and the engine declines to go below the installed
        // version.
        Assert.Equal(UpdateDecision.WouldDowngrade, await DecideAsync(TestStore.Release("1.1.0", "x", 2), TestStore.Release("0.9.0", "x", 3)));

        // The app updated itself: its file now says 1.0.0 (a managed assembly of that version)
        // while the record says 0.5.0.
        installed.Version = "0.5.0";
        // Only the in-memory record was set to 0.5.0; the copied assembly gives the executable a
        // file version, which CheckInstall is expected to trust over the record.
        File.Copy(typeof(InstallEngine).Assembly.Location, installed.ExecutablePath(host.Paths), overwrite: true);
        Assert.Equal(UpdateDecision.UpToDate, await DecideAsync(TestStore.Release("1.0.0", "x", 1)));
        Assert.Equal("1.0.0", new InstalledAppsStore(host.Paths).Find("hello")!.Version);
    }

    [Fact]
    public async Task An_http_store_sends_the_token_to_its_own_host_only_and_tells_a_rejected_token_from_a_missing_api_me()
    {
        using var store = new TestStore();
        string sha = store.Zip("hello.zip", "hello.exe");
        var elsewhere = new List<string?>();
        // A second host that records the Authorization header of every request and answers any
        // path, the icon included, with hello.zip's bytes; the "@" prefix makes Loopback send a
        // file.
        using var other = new Loopback(r =>
        {
            elsewhere.Add(r.Headers["Authorization"]);
            return (200, "@" + Path.Combine(store.StoreDir, "hello.zip"));
        });
        bool hasMe = true;
        // The store host accepts only "Bearer good". /api/me gives an identity, 401 for any other
        // token, or 404 once hasMe is off; /api/apps lists a private app.
        using var server = new Loopback(r => (r.Url!.AbsolutePath, r.Headers["Authorization"]) switch
        {
            ("/api/me", _) when !hasMe => (404, ""),
            ("/api/me", "Bearer good") => (200, """{"kind":"token","authenticated":true,"name":"ana"}"""),
            ("/api/me", _) => (401, ""),
            ("/api/apps", "Bearer good") => (200, """[{"name":"secret","private":true}]"""),
            _ => (404, ""),
        });
        // The token has spaces around it, yet requests still match "Bearer good", so the client
        // trims it.
        using var client = new StoreClient(server.Url, " good ", "test");

        Assert.Equal("ana", (await client.GetIdentityAsync(default)).Name);
        Assert.Equal("secret", Assert.Single(await client.GetAppsAsync(default)).Name);

        // The icon and the file of an app on another host are fetched without the token.
        var settings = new SettingsStore(store.Paths);
        LauncherSettings saved = settings.Load();
        saved.StoreUrl = server.Url;
        SettingsStore.ProtectToken(saved, "good");
        settings.Save(saved);
        using LauncherHost host = store.Host();
        StoreRelease release = TestStore.Release("1.0.0", sha, 1);
        release.Assets[0].Url = other.Url + "/hello.zip";
        var app = new StoreApp { Name = "hello", IconUrl = other.Url + "/hello.png", Channels = { ["stable"] = new StoreChannel { Releases = [release] } } };
        Assert.True(await host.Store.DownloadIconAsync(app, Path.Combine(store.Root, "hello.png"), default));
        await host.Engine.InstallAsync(app, (await host.Engine.ResolveAsync(app, "Stable", default))!, "Stable", null, default);
        // Exactly two requests, for the icon and for the zip, reached the other host, and neither
        // carried a token.
        Assert.Equal([null, null], elsewhere);

        // A rejected token surfaces as UnauthorizedAccessException, while a store with no /api/me
        // yields an identity of kind "unknown".
        client.Configure(server.Url, "bad");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.GetIdentityAsync(default));
        hasMe = false;
        Assert.Equal("unknown", (await client.GetIdentityAsync(default)).Kind);
    }

    [Fact]
    public async Task A_github_app_resolves_each_channel_from_its_releases_and_installs()
    {
        using var store = new TestStore();
        string sha = store.Zip("app.zip", "hello.exe");
        // Declared first so the handler can read the server's own Url; the handler only runs once
        // requests arrive, after construction.
        Loopback? server = null;
        // The release list holds a stable v1 and a prerelease n2. Each release's latest.json
        // supplies the version, and only v1's zip is served because only stable is installed.
        server = new Loopback(r => r.Url!.AbsolutePath switch
        {
            "/repos/owner/tool/releases" => (200, $"[{GitHubRelease(server!.Url, "v1", false, "01")},{GitHubRelease(server.Url, "n2", true, "05")}]"),
            "/v1/latest.json" => (200, Manifest("1.0.0", sha)),
            "/n2/latest.json" => (200, Manifest("2.0.0-nightly.2", sha)),
            "/v1/app.zip" => (200, "@" + Path.Combine(store.StoreDir, "app.zip")),
            _ => (404, ""),
        });
        Environment.SetEnvironmentVariable("VELRORO_GITHUB_API", server.Url);
        // The repository URL ends in .git, yet the lookup path is /repos/owner/tool/releases, so
        // the suffix is expected to be dropped.
        var app = new StoreApp { Name = "tool", DisplayName = "Tool", Kind = "gitHub", RepoUrl = "https://github.com/owner/tool.git" };
        using LauncherHost host = store.Host();

        ResolvedRelease? nightly = await host.Engine.ResolveAsync(app, "Nightly", default);
        ResolvedRelease? stable = await host.Engine.ResolveAsync(app, "Stable", default);
        InstalledApp installed = await host.Engine.InstallAsync(app, stable!, "Stable", null, default);

        Assert.Equal("2.0.0-nightly.2", nightly!.Version);
        Assert.Equal(("1.0.0", "github"), (stable!.Version, stable.Source));
        Assert.True(File.Exists(installed.ExecutablePath(host.Paths)));
        server.Dispose();
    }

    // In this class, beside the test above, because both point VELRORO_GITHUB_API at their own server.
    [AvaloniaFact]
    public async Task A_channel_switched_twice_keeps_the_release_of_the_last_choice_whichever_resolve_ends_last()
    {
        using var store = new TestStore();
        // Holds every request to the slow server until Set, so the nightly resolve cannot finish
        // before the stable one.
        using var gate = new ManualResetEventSlim();
        // Read by the api handler on each request, so changing it mid-test publishes a new stable
        // version.
        string stable = "1.0.0";
        using var slow = new Loopback(_ =>
        {
            gate.Wait();
            return (200, Manifest("2.0.0-nightly.1"));
        });
        Loopback? api = null;
        api = new Loopback(r => r.Url!.AbsolutePath switch
        {
            "/repos/owner/tool/releases" => (200, $"[{GitHubRelease(api!.Url, "v1", false, "01")},{GitHubRelease(slow.Url, "n1", true, "02")}]"),
            "/v1/latest.json" => (200, Manifest(stable)),
            _ => (404, ""),
        });
        Environment.SetEnvironmentVariable("VELRORO_GITHUB_API", api.Url);
        var tool = new StoreApp { Name = "tool", Kind = "gitHub", RepoUrl = "https://github.com/owner/tool" };
        File.WriteAllText(Path.Combine(store.StoreDir, "apps.json"), JsonSerializer.Serialize(new[] { tool }, StoreJson.Options));
        using LauncherHost host = store.Host();
        var vm = new MainWindowViewModel(host);
        await vm.ReloadAsync();
        AppItemViewModel item = vm.AllApps.Single();
        Assert.Equal("1.0.0", item.LatestVersion);

        // The nightly resolves wait at the gate while the switch back to stable resolves.
        item.IsNightly = true;
        Task late = item.ResolveAsync(default);
        stable = "1.1.0";
        item.IsStable = true;
        await Wait.Until(() => item.LatestVersion == "1.1.0");
        gate.Set();
        await late;

        // The card still shows Stable and 1.1.0: a resolve for a channel no longer chosen is not
        // applied when it finally ends.
        Assert.Equal(("Stable", "1.1.0"), (item.Channel, item.LatestVersion));
        vm.Shutdown();
        api.Dispose();
    }

    [Fact]
    public void A_corrupt_settings_file_gives_defaults_and_a_saved_token_reads_back()
    {
        using var store = new TestStore();
        var settings = new SettingsStore(store.Paths);
        // Unparsable JSON loads as defaults instead of throwing.
        File.WriteAllText(store.Paths.SettingsFile, "{ not json");
        Assert.Equal(new LauncherSettings().StoreUrl, settings.Load().StoreUrl);

        LauncherSettings saved = settings.Load();
        // Given with surrounding spaces, the token is expected back trimmed and never in plain
        // text in the saved file.
        SettingsStore.ProtectToken(saved, "  secret ");
        settings.Save(saved);

        Assert.DoesNotContain("secret", File.ReadAllText(store.Paths.SettingsFile));
        Assert.Equal("secret", SettingsStore.UnprotectToken(settings.Load()));
    }
}
