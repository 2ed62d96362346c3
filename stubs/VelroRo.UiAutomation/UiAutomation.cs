// Stand-in for the maker's UI-automation library: the headless switch and a loopback HTTP channel
// that runs named actions on the UI thread and answers their results as JSON.
using System.Net;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;

namespace VelroRo.UiAutomation;

public static class AppBuilderExtensions
{
    /// <summary><c>--headless</c> takes Avalonia's headless platform, anything else the detected one.</summary>
    public static AppBuilder UsePlatformDetectOrHeadless(this AppBuilder builder, string[] args) =>
        args.Contains("--headless", StringComparer.OrdinalIgnoreCase)
            ? builder.UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
            : builder.UsePlatformDetect();
}

/// <summary>Answers <c>GET /NAME?arg=VALUE</c> on http://127.0.0.1:PORT/ when <c>VELRORO_UI_AUTOMATION</c> holds the port.</summary>
public sealed class UiAutomationServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;

    private UiAutomationServer(IClassicDesktopStyleApplicationLifetime desktop) => _desktop = desktop;

    /// <summary>Actions by name, any case; each gets the argument and returns what is answered.</summary>
    public Dictionary<string, Func<IClassicDesktopStyleApplicationLifetime, string?, object>> Actions { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null unless <c>VELRORO_UI_AUTOMATION</c> holds a port.</summary>
    public static UiAutomationServer? StartIfEnabled(IClassicDesktopStyleApplicationLifetime desktop, string appName,
                                                     string version, Action<string> log)
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("VELRORO_UI_AUTOMATION"), out int port))
        {
            return null;
        }

        var server = new UiAutomationServer(desktop);
        string prefix = $"http://127.0.0.1:{port}/";
        server._listener.Prefixes.Add(prefix);
        server._listener.Start();
        _ = server.ServeAsync();
        log($"{appName} {version}: automation listening on {prefix}");
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            await AnswerAsync(context);
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        string name = context.Request.Url!.AbsolutePath.Trim('/');
        string? arg = context.Request.QueryString["arg"];
        object body;
        if (!Actions.TryGetValue(name, out var action))
        {
            context.Response.StatusCode = 404;
            body = new { error = $"No action '{name}'" };
        }
        else
        {
            try
            {
                body = await Dispatcher.UIThread.InvokeAsync(() => action(_desktop, arg));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                body = new { error = e.Message };
            }
        }

        context.Response.ContentType = "application/json";
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
