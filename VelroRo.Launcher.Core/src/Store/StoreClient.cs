using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelroRo.Launcher.Core.Store;

/// <summary>
/// Talks to the App Store — either a remote HTTP site or a plain folder on disk.
/// The two are interchangeable, so a test catalogue or a shared-drive store needs
/// no web server: point the store URL at the folder.
/// </summary>
public sealed class StoreClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly HttpClient _publicHttp;   // icons on another host - never the token
    private string _storeUrl;
    private string? _token;

    /// <summary>
    /// The field is assigned before Configure runs, which then replaces it with the trimmed form
    /// and sets the auth header.
    /// </summary>
    public StoreClient(string storeUrl, string? token, string userAgent)
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _publicHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _publicHttp.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _storeUrl = storeUrl;
        Configure(storeUrl, token);
    }

    public HttpClient Http => _http;
    public string StoreUrl => _storeUrl;
    public bool IsLocalFolder => IsFolder(_storeUrl);

    /// <summary>
    /// Anything that is not an absolute URI, such as a relative path, counts as a folder. So does a
    /// file: URI. A Windows drive path parses as a file: URI.
    /// </summary>
    public static bool IsFolder(string storeUrl) =>
        !Uri.TryCreate(storeUrl, UriKind.Absolute, out var u) || u.IsFile;

    /// <summary>
    /// True when <paramref name="url"/> has the store's scheme, host and port: the only place the
    /// access token is sent to.
    /// </summary>
    public bool IsStoreHost(Uri url) =>
        Uri.TryCreate(_storeUrl, UriKind.Absolute, out var store) && url.IsAbsoluteUri
        && Uri.Compare(store, url, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public void Configure(string storeUrl, string? token)
    {
        _storeUrl = storeUrl.Trim().TrimEnd('/');
        _token = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        _http.DefaultRequestHeaders.Authorization = _token is null
            ? null
            : new AuthenticationHeaderValue("Bearer", _token);
    }

    public async Task<IReadOnlyList<StoreApp>> GetAppsAsync(CancellationToken ct)
    {
        if (IsLocalFolder)
        {
            var path = LocalFile("apps.json");
            if (!File.Exists(path)) throw new FileNotFoundException($"No apps.json in {_storeUrl}", path);
            await using var stream = File.OpenRead(path);
            // An empty or "null" catalogue yields an empty list rather than null.
            return await JsonSerializer.DeserializeAsync<List<StoreApp>>(stream, StoreJson.Options, ct) ?? new();
        }

        using var response = await _http.GetAsync(_storeUrl + "/api/apps", ct);
        await EnsureSuccessAsync(response, ct);
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<List<StoreApp>>(body, StoreJson.Options, ct) ?? new();
    }

    public async Task<StoreApp?> GetAppAsync(string name, CancellationToken ct)
    {
        if (IsLocalFolder)
        {
            // A folder store has no per-app lookup, so the whole catalogue is read and matched
            // case-insensitively. Returns null when no app matches.
            var all = await GetAppsAsync(ct);
            return all.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        using var response = await _http.GetAsync($"{_storeUrl}/api/apps/{Uri.EscapeDataString(name)}", ct);
        // A missing app is reported as null, not as an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, ct);
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<StoreApp>(body, StoreJson.Options, ct);
    }

    public async Task<StoreIdentity> GetIdentityAsync(CancellationToken ct)
    {
        if (IsLocalFolder)
        {
            // A folder store has no login: what you see is what you get.
            var meFile = LocalFile("me.json");
            if (File.Exists(meFile))
                return JsonSerializer.Deserialize<StoreIdentity>(await File.ReadAllTextAsync(meFile, ct), StoreJson.Options) ?? new();
            // Without me.json the identity follows only whether a token is set. Any token counts
            // as authenticated and can see private apps.
            return new StoreIdentity { Kind = _token is null ? "anonymous" : "token", Authenticated = _token is not null, CanSeePrivate = _token is not null };
        }

        using var response = await _http.GetAsync($"{_storeUrl}/api/me", ct);
        // A store without /api/me yields an "unknown" identity instead of failing. A 401 gets its
        // own exception so callers can tell a rejected token from other errors.
        if (response.StatusCode == HttpStatusCode.NotFound) return new StoreIdentity { Kind = "unknown" };
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("The store rejected the access token.");
        await EnsureSuccessAsync(response, ct);
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<StoreIdentity>(body, StoreJson.Options, ct) ?? new();
    }

    /// <summary>
    /// Copies or downloads an app's icon to <paramref name="targetFile"/> so the GUI can
    /// draw it. Returns false when the app has no icon.
    /// </summary>
    public async Task<bool> DownloadIconAsync(StoreApp app, string targetFile, CancellationToken ct)
    {
        if (IsLocalFolder)
        {
            // A folder store ignores IconUrl and looks for icons/<Name>.png. An existing target
            // file is overwritten.
            var local = LocalFile(Path.Combine("icons", app.Name + ".png"));
            if (!File.Exists(local)) return false;
            File.Copy(local, targetFile, true);
            return true;
        }

        if (string.IsNullOrEmpty(app.IconUrl)) return false;
        // An icon on another host is fetched without the token.
        var client = IsStoreHost(new Uri(app.IconUrl, UriKind.RelativeOrAbsolute)) ? _http : _publicHttp;
        using var response = await client.GetAsync(app.IconUrl, ct);
        // A failed icon fetch is not an error; it simply means no icon.
        if (!response.IsSuccessStatusCode) return false;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        await File.WriteAllBytesAsync(targetFile, bytes, ct);
        return true;
    }

    /// <summary>
    /// The directory a folder store lives in, if this <em>is</em> one; null otherwise.
    /// </summary>
    public string? LocalRoot
    {
        get
        {
            if (!IsLocalFolder) return null;
            // A file: URI becomes a local path. A store URL naming a .json file resolves to that
            // file's directory, e.g. .../store/apps.json gives .../store.
            var root = Uri.TryCreate(_storeUrl, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : _storeUrl;
            if (root.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                root = Path.GetDirectoryName(root)!;
            return root;
        }
    }

    /// <summary>
    /// Only valid for folder stores; LocalRoot is null otherwise.
    /// </summary>
    private string LocalFile(string relative) => Path.Combine(LocalRoot!, relative);

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        // The error body is included in the message, capped at 200 characters.
        var body = await response.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException(
            $"{(int)response.StatusCode} {response.ReasonPhrase} from {response.RequestMessage?.RequestUri}: {Truncate(body)}",
            null, response.StatusCode);
    }

    private static string Truncate(string text) => text.Length <= 200 ? text : text[..200] + "…";

    public void Dispose()
    {
        _http.Dispose();
        _publicHttp.Dispose();
    }
}
