using System;
using System.Security;
using System.Text.Json;
using Avalonia;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using VelroRo.Launcher.Core;
using VelroRo.UiAutomation;

namespace VelroRo.Launcher;

internal static class Program
{
    /// <summary>The parsed launch argument (`velroro://…` or `--launch …`); empty until Main parses it.</summary>
    public static LauncherRequest StartupRequest { get; private set; } = LauncherRequest.Empty;

    public static SingleInstance? Instance { get; private set; }

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static int Main(string[] args)
    {
        // Must run before the single-instance check, so probing the version neither starts nor
        // signals the running launcher.
        if (Array.Exists(args, a => a.Equals("--health", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "Healthy",
                version = AppInfo.Version,
                product = AppInfo.Name,
            }));
            return 0;
        }

        // Parsed before the instance check so a second instance can forward it.
        StartupRequest = LauncherRequest.Parse(args);

        Instance = SingleInstance.Acquire(LauncherPaths.FromEnvironment());
        if (!Instance.IsFirst)
        {
            // Already running: hand over the request (a deep link) and get out. If it cannot be
            // delivered the process carries on and takes over.
            var delivered = Instance.ForwardAsync(StartupRequest, TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            Instance.Dispose();
            if (delivered)
            {
                return 0;
            }

            // Null makes App skip listening, so this process runs without receiving forwarded
            // requests.
            Instance = null;
        }

        try
        {
            return BuildAvaloniaApp(args).StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Instance?.Dispose();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(Array.Empty<string>());

    /// <summary>
    /// <c>--headless</c> swaps in the headless Avalonia backend for the integration harness; normal
    /// launches use the detected GUI backend.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp(string[] args)
    {
        IconProvider.Current.Register<FontAwesomeIconProvider>();
        return AppBuilder.Configure<App>()
            .UsePlatformDetectOrHeadless(args)
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
    }
}
