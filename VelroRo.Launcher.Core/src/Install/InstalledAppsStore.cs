using System.Text.Json;
using VelroRo.Launcher.Core.Store;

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
        _paths = paths;
    }

    public IReadOnlyList<InstalledApp> Load()
    {
        lock (_gate)
        {
            if (_cache is not null)
            {
                return _cache;
            }

            try
            {
                List<InstalledApp> loaded;
                if (!File.Exists(_paths.InstalledFile))
                {
                    loaded = [];
                }
                else
                {
                    loaded = JsonSerializer.Deserialize<List<InstalledApp>>(
                        File.ReadAllText(_paths.InstalledFile),
                        StoreJson.Options
                    ) ?? [];
                }
                _cache = loaded;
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
                _cache = [];
            }

            return _cache!;
        }
    }

    /// <summary>Returns the installed entry for <paramref name="name"/>, or null when not installed.</summary>
    public InstalledApp? Find(string name)
    {
        return Load().FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds or replaces the record for <paramref name="app"/> (matched by name, case-insensitively).</summary>
    public void Upsert(InstalledApp app)
    {
        // Holding the lock across load and save stops two concurrent writers from losing each
        // other's change; Load re-enters the same lock.
        lock (_gate)
        {
            List<InstalledApp> list = Load().ToList();
            // Every case-insensitive match is removed, so duplicates read from the file collapse
            // into one entry.
            list.RemoveAll(a => a.Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase));
            list.Add(app);
            Save(list);
        }
    }

    /// <summary>Forgets the record for <paramref name="name"/>; a no-op when it isn't recorded.</summary>
    public void Remove(string name)
    {
        lock (_gate)
        {
            List<InstalledApp> remaining = Load().Where(a => !a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            Save(remaining);
        }
    }

    private void Save(List<InstalledApp> list)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        // Writing beside the target and then moving it means a failed write leaves the previous
        // file intact.
        string tempPath = _paths.InstalledFile + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(list.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            StoreJson.Options));
        File.Move(tempPath, _paths.InstalledFile, overwrite: true);
        // The cache keeps the caller's order; only the file is sorted by name.
        _cache = list;
    }

    private LauncherPaths _paths;
}
