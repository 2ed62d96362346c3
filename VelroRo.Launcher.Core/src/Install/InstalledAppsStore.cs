using System.Text.Json;

namespace VelroRo.Launcher.Core.Install;

/// <summary>
/// Keeps the list in memory after the first read and writes changes through a temporary file, so
/// later reads never touch the disk.
/// </summary>
public sealed class InstalledAppsStore
{
    private readonly object _gate = new();
    private List<InstalledApp>? _cache;

    public InstalledAppsStore(LauncherPaths paths)
    {
        this._paths = paths;
    }

    public IReadOnlyList<InstalledApp> Load()
    {
        lock (this._gate)
        {
            if (this._cache is not null)
            {
                return this._cache;
            }

            try
            {
                List<InstalledApp> loaded;
                if (!File.Exists(this._paths.InstalledFile))
                {
                    loaded = [];
                }
                else
                {
                    loaded = JsonSerializer.Deserialize<List<InstalledApp>>(
                        File.ReadAllText(this._paths.InstalledFile),
                        VelroRo.Launcher.Core.Store.StoreJson.Options
                    ) ?? [];
                }
                this._cache = loaded;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // An unreadable or malformed file counts as an empty list. A malformed one is
                // cached, and the next Save overwrites it; an unreadable one (locked for a moment)
                // is not, so the next call reads it again before anything is saved over it.
                if (ex is IOException)
                {
                    return [];
                }
                this._cache = [];
            }

            return this._cache!;
        }
    }

    /// <summary>Returns the installed entry for <paramref name="name"/>, or null when not installed.</summary>
    public InstalledApp? Find(string name)
    {
        return this.Load().FirstOrDefault(delegate(InstalledApp a)
        {
            return a.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>Adds or replaces the record for <paramref name="app"/> (matched by name, case-insensitively).</summary>
    public void Upsert(InstalledApp app)
    {
        // Holding the lock across load and save stops two concurrent writers from losing each
        // other's change; Load re-enters the same lock.
        lock (this._gate)
        {
            List<InstalledApp> list = this.Load().ToList<InstalledApp>();
            // Every case-insensitive match is removed, so duplicates read from the file collapse
            // into one entry.
            list.RemoveAll(delegate(InstalledApp a)
            {
                return a.Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase);
            });
            list.Add(app);
            this.Save(list);
        }
    }

    /// <summary>Forgets the record for <paramref name="name"/>; a no-op when it isn't recorded.</summary>
    public void Remove(string name)
    {
        lock (this._gate)
        {
            List<InstalledApp> remaining = (from a in this.Load()
                                            where !a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                            select a).ToList<InstalledApp>();
            this.Save(remaining);
        }
    }

    private void Save(List<InstalledApp> list)
    {
        Directory.CreateDirectory(this._paths.DataDirectory);
        // Writing beside the target and then moving it means a failed write leaves the previous
        // file intact.
        string tempPath = this._paths.InstalledFile + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize<List<InstalledApp>>(list.OrderBy<InstalledApp, string>(delegate(InstalledApp a)
        {
            return a.Name;
        }, StringComparer.OrdinalIgnoreCase).ToList<InstalledApp>(), VelroRo.Launcher.Core.Store.StoreJson.Options));
        File.Move(tempPath, this._paths.InstalledFile, overwrite: true);
        // The cache keeps the caller's order; only the file is sorted by name.
        this._cache = list;
    }

    private LauncherPaths _paths;
}
