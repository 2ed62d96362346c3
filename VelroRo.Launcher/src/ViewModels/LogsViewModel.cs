using System.Collections.ObjectModel;
using VelroRo.Launcher.Services;

namespace VelroRo.Launcher.ViewModels;

/// <summary>
/// What the Logs page shows: the recent lines, the log files and their folder.
/// </summary>
public sealed class LogsViewModel
{
    public ObservableCollection<LogLine> Recent => AppLog.Recent;

    public IReadOnlyList<FileInfo> Files => AppLog.Files();

    public string Directory => AppLog.Directory;
}
