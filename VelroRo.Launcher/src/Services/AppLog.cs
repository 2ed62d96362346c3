/*
 * Sets up the app's logging: Initialize resolves and creates the log directory, then replaces
 * Serilog's static logger with one that feeds two sinks, a daily rolling file and an in-memory
 * buffer. The buffer sink hands each event to the UI thread, which appends it to Recent and drops
 * the oldest lines past the cap. For hands out loggers tagged with a SourceContext, and Shutdown
 * flushes them at exit. Loggers taken through For before Initialize stay bound to the logger that
 * was in place then.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using VelroRo.Launcher.Core;
using VelroRo.Launcher.Core.Settings;

namespace VelroRo.Launcher.Services;

/// <summary>
/// Central logging for the app: Serilog to a rolling file plus an in-memory buffer the UI's
/// Logs pane binds to.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Cap on lines kept in Recent; older lines are dropped first.
    /// </summary>
    private const int BufferSize = 2000;

    public static ObservableCollection<LogLine> Recent { get; } = [];
    public static string Directory { get; private set; } = string.Empty;

    public static ILogger For(string source) => Log.ForContext("SourceContext", source);

    public static void Initialize(LauncherSettings settings, LauncherPaths paths)
    {
        // A configured log directory wins over the default logs folder.
        Directory = paths.Resolve(settings.LogDirectory, paths.LogsDirectory);
        System.IO.Directory.CreateDirectory(Directory);

        // The name parses case-insensitively, and an unparsable name falls back to Information.
        var level = Enum.TryParse(settings.LogLevel, true, out LogEventLevel parsed) ? parsed : LogEventLevel.Information;
        // The minimum level stays at Debug or lower so the buffer always gets Debug lines. With
        // "Warning", the buffer shows Debug and up, while the file keeps only Warning and up.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(level < LogEventLevel.Information ? level : LogEventLevel.Debug)
            .Enrich.FromLogContext()
            .WriteTo.Sink(new BufferSink(), LogEventLevel.Debug)
            .WriteTo.File(Path.Combine(Directory, "launcher-.log"),
                restrictedToMinimumLevel: level,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 14)
            .CreateLogger();

        For("app").Information(
            "{App} {Version} starting, data in {Data}, logs in {Logs}{Sandbox}",
            AppInfo.Name, AppInfo.Version, paths.DataDirectory, Directory,
            paths.Sandboxed ? " (sandboxed)" : "");
    }

    public static void Shutdown()
    {
        For("app").Information("{App} exiting", AppInfo.Name);
        Log.CloseAndFlush();
    }

    /// <summary>The log files on disk, newest first, for the Logs pane.</summary>
    public static IReadOnlyList<FileInfo> Files()
        => !System.IO.Directory.Exists(Directory)
            ? []
            : new DirectoryInfo(Directory).GetFiles("*.log").OrderByDescending(f => f.LastWriteTime).ToList();

    private sealed class BufferSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            // Serilog renders a string property with quotes, so they are trimmed. Events with no
            // source show as "app".
            var source = logEvent.Properties.TryGetValue("SourceContext", out var sc) ? sc.ToString().Trim('"') : "app";
            var line = new LogLine(logEvent.Timestamp, logEvent.Level, source, logEvent.RenderMessage()
                                   + (logEvent.Exception is null ? "" : " – " + logEvent.Exception.Message));
            // Emit can run on any thread, but Recent is bound by the UI, so changes are posted to
            // the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                Recent.Add(line);
                while (Recent.Count > BufferSize)
                    Recent.RemoveAt(0);
            });
        }
    }
}
