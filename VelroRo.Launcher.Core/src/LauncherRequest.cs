namespace VelroRo.Launcher.Core;

/// <summary>What a deep link asks for. <see cref="Open"/> only selects the app.</summary>
public enum LauncherAction
{
    /// <summary>
    /// Open is the default value, so an empty start carries Open with no app.
    /// </summary>
    Open,
    Install,
    Uninstall,
    Launch,
}

/// <summary>
/// The request a start carries: <c>velroro://ACTION/APP[?channel=stable|nightly]</c>, <c>--launch APP</c>
/// and <c>--minimized</c>. Other arguments, such as <c>--headless</c>, are passed over.
/// </summary>
public sealed record LauncherRequest
{
    private const string Scheme = "velroro://";

    /// <summary>
    /// One shared instance, since with-expressions never change it.
    /// </summary>
    public static LauncherRequest Empty { get; } = new();

    public string? App { get; init; }
    public LauncherAction Action { get; init; }
    public string? Channel { get; init; }
    public bool Minimized { get; init; }

    public static LauncherRequest Parse(string[] args)
    {
        var request = Empty;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
            {
                request = request with { Minimized = true };
            }
            else if (arg.Equals("--launch", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // The ++i consumes the next argument as the app name; --launch as the last
                // argument is ignored.
                request = request with { Action = LauncherAction.Launch, App = args[++i] };
            }
            else if (arg.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                request = ParseUrl(arg[Scheme.Length..], request);
            }
        }

        return request;
    }

    /// <summary>The velroro:// form; <see cref="Parse"/> of it gives this request back.</summary>
    public string ToUrl()
    {
        var query = new List<string>();
        if (Channel is not null)
        {
            query.Add("channel=" + Uri.EscapeDataString(Channel));
        }

        if (Minimized)
        {
            query.Add("minimized=true");
        }

        return $"{Scheme}{Action.ToString().ToLowerInvariant()}/{Uri.EscapeDataString(App ?? "")}"
               + (query.Count > 0 ? "?" + string.Join('&', query) : "");
    }

    private static LauncherRequest ParseUrl(string rest, LauncherRequest request)
    {
        string[] pathAndQuery = rest.Split('?', 2);
        // Both splits stop at the first separator, so an app part may still contain slashes.
        string[] parts = pathAndQuery[0].Split('/', 2);
        // An unknown action leaves the argument out, like any other argument.
        if (!Enum.TryParse(parts[0], ignoreCase: true, out LauncherAction action) || int.TryParse(parts[0], out _))
        {
            // Enum.TryParse also takes numbers such as "2"; the int check turns those away, so
            // only action names count.
            return request;
        }

        // Trailing slashes are trimmed, so "open/editor/" gives "editor"; nothing left gives a
        // null App.
        string app = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].TrimEnd('/')) : "";
        request = request with { Action = action, App = app.Length > 0 ? app : null };
        if (pathAndQuery.Length > 1)
        {
            foreach (string pair in pathAndQuery[1].Split('&'))
            {
                string[] kv = pair.Split('=', 2);
                // A key without "=" gets an empty value, unknown keys are passed over, and a
                // repeated key's last value wins.
                string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                if (kv[0].Equals("channel", StringComparison.OrdinalIgnoreCase))
                {
                    request = request with { Channel = value };
                }
                else if (kv[0].Equals("minimized", StringComparison.OrdinalIgnoreCase))
                {
                    // Any value other than "true" sets Minimized false, overriding an earlier
                    // --minimized.
                    request = request with { Minimized = value.Equals("true", StringComparison.OrdinalIgnoreCase) };
                }
            }
        }

        return request;
    }
}
