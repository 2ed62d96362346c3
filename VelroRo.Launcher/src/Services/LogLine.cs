using Serilog.Events;

namespace VelroRo.Launcher.Services;

/// <summary>
/// A line of the in-app log: a time, a level, the source and the message.
/// </summary>
public sealed record LogLine(
    DateTimeOffset Time,
    LogEventLevel Level,
    string Source,
    string Message)
{
    public string TimeText => Time.ToString("HH:mm:ss");

    /// <summary>
    /// Values outside the named levels show as "???".
    /// </summary>
    public string LevelText => Level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        LogEventLevel.Fatal => "FTL",
        _ => "???",
    };

    public bool IsWarning => Level == LogEventLevel.Warning;

    /// <summary>
    /// Fatal also counts as an error, while IsWarning matches Warning only.
    /// </summary>
    public bool IsError => Level >= LogEventLevel.Error;
}
